namespace Gateway.Authentication
{
    /// <summary>
    /// Marks the OAuth authorization-server provider that Startup resolves for the desktop (/desktopToken) and Android (/androidToken) token endpoints.
    /// </summary>
    public interface IAuthAuthorizationServerProviderDesktopEdition
    {
    }
}
