namespace Zenlelin.Domain.Core.Enumerations
{
    /// <summary>
    /// Whether an account may sign in.
    /// </summary>
    public enum AccountStatus
    {
        Active = 0,
        Disabled = 1,

        /// <summary>
        /// The same status as <see cref="Disabled"/>, under the other name the code has used for it.
        /// </summary>
        Disable = Disabled
    }
}
