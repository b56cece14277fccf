// Stand-in for Microsoft.AspNet.Identity.Owin (not served here). The Gateway names this namespace in its usings and
// calls nothing from it; this result of its sign-in manager is the one type that keeps the namespace.
namespace Microsoft.AspNet.Identity.Owin
{
    public enum SignInStatus
    {
        Success,
        LockedOut,
        RequiresVerification,
        Failure
    }
}
