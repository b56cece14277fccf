/*
 * Keeps the current TokenModel persisted through JSONActions under the auth.json config name and
 * hands out a usable access token. Reading Token loads the stored model. Once its local ExpiresAt
 * has passed, it either refreshes the token synchronously through
 * AuthenticationManager.RefreshToken, stores the result and reads again, or clears the store and
 * asks SetupService to log in again. A static lock and a re-check of the stored refresh token
 * serialise refreshes, so concurrent callers do not all spend the same refresh token.
 */
using Zenlelin.Domain.Core;
using Zenlelin.Domain.Core.Constants.Desktop;
using AldeLix.DraroLio.Util.Exceptions;

namespace AldeLix.Services.Auth
{
    using AldeLix.Services.Singletones;

    using Newtonsoft.Json;

    using System;

    public class TokenManager : JSONActions<TokenModel>
    {
        protected override string ConfigFilename => "auth.json";

        /// <summary>
        /// Keeps refresh calls from running at the same time, through any instance.
        /// </summary>
        private static readonly object RefreshTokenLocker = new object();

        public string Token
        {
            get
            {
                var token = this.GetActualToken();

                if (token != null && System.DateTime.Now > token.ExpiresAt)
                {
                    if (token.RefreshToken != null)
                    {
                        lock (RefreshTokenLocker)
                        {
                            // Another caller refreshed (or dropped) the token meanwhile.
                            if (this.GetActualToken()?.RefreshToken != token.RefreshToken)
                                return this.Token;
                            // .Result blocks the calling thread, still holding the lock, until the
                            // gateway answers.
                            var authResult = AuthenticationManager.RefreshToken(token.RefreshToken).Result;

                            if (authResult != null && authResult.Success)
                            {
                                this.RefreshToken(authResult.Token);
                                // Reads the property again so the returned value comes from the
                                // stored model.
                                return this.Token;
                            }
                        }

                        // Reached when the refresh fails, after the lock is released.
                        ClearToken();
                        SetupService.ReLogin(true);

                        return Token;
                    }
                    else
                    {
                        this.ClearToken();
                        return null;
                    }
                }

                return token?.AccessToken;
            }
        }

        public string UserId
        {
            get
            {
                var token = this.GetActualToken();

                return token?.UserId;
            }
        }

        public void UpdateToken()
        {
            var token = GetActualToken();

            // Acts only while the stored token has not yet expired, refreshing it ahead of time; a
            // missing refresh token or a failed refresh clears the store and asks for a new login,
            // while a missing or already expired token is left to the Token getter.
            if (token != null && token.ExpiresAt > System.DateTime.Now)
            {
                if (token.RefreshToken != null)
                {
                    lock (RefreshTokenLocker)
                    {
                        var authResult = AuthenticationManager.RefreshToken(token.RefreshToken).Result;
                        if (authResult != null && authResult.Success)
                        {
                            RefreshToken(authResult.Token);
                            return;
                        }
                    }
                }

                ClearToken();
                SetupService.ReLogin(true);
            }
        }

        public void RefreshToken(TokenModel target)
        {
            this.WriteInstance(target);
        }

        public void ClearToken()
        {
            base.DeleteFile();
        }

        #region Private

        private TokenModel GetActualToken()
        {
            return this.getToken();
        }

        private TokenModel getToken()
        {
            return ReadInstance();
        }

        /// <summary>
        /// Reads Token on a new instance, which may trigger a refresh, and turns a null result into
        /// UnauthorizedResponseException.
        /// </summary>
        public static string GetTokenOrThrowIfNull()
        {
            var token = new TokenManager()?.Token;

            if (token == null)
            {
                throw new UnauthorizedResponseException(ExceptionMessagesDesktopConstants.MissingToken);
            }

            return token;
        }
        #endregion
    }
}
