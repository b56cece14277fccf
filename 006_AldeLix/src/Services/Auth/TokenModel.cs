/*
 * Maps the gateway's token response to properties through Newtonsoft JSON names.
 */
using Newtonsoft.Json;
using System;

namespace AldeLix.Services.Auth
{
    public class TokenModel
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }

        [JsonProperty("refresh_token")] public string RefreshToken { get; set; }

        /// <summary>
        /// Overwritten after deserializing with local now plus ExpiresIn seconds.
        /// </summary>
        [JsonProperty(".expires")] public DateTime ExpiresAt { get; set; }

        [JsonProperty("expires_in")] public double ExpiresIn { get; set; }

        [JsonProperty("token_type")] public string TokenType { get; set; }

        [JsonProperty("UserId")] public string UserId { get; set; }
    }
}
