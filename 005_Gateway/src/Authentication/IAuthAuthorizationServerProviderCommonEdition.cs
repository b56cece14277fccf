namespace Gateway.Authentication
{
    /// <summary>
    /// Marks the OAuth authorization-server provider that Startup resolves for the web (/token) and API (/apiToken) token endpoints.
    /// </summary>
    public interface IAuthAuthorizationServerProviderCommonEdition
    {
    }
}
