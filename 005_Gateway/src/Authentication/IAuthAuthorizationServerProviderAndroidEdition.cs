namespace Gateway.Authentication
{
    /// <summary>
    /// Marks the OAuth authorization-server provider that Startup resolves for the Android token endpoints.
    /// </summary>
    public interface IAuthAuthorizationServerProviderAndroidEdition
    {
    }
}
