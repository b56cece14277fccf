namespace Zenlelin.Domain.Core.Constants.Web
{
    /// <summary>
    /// Header names and values and sizes used by the web API.
    /// </summary>
    public static class WebConstants
    {
        /// <summary>
        /// The header that carries "ApiKey user:secret"; bearer tokens come in the same header under their own scheme.
        /// </summary>
        public const string AuthorizationHeaderKey = "Authorization";

        public const string ApiKeyDomain = "ApiKey";

        public const string ApiKeyAuthenticationType = "ApiKey";

        public const int BufferDownloadSize = 81920;

        public const string ContentDispositionHeaderValue = "attachment";

        public const string AccessControlHeaderName = "Access-Control-Expose-Headers";

        public const string AccessControlHeaderValue = "Content-Disposition";

        public const int DefaultSlideDurationInMiliseconds = 10000;

        public const int VideoPreviewDurationInSeconds = 10;
    }
}
