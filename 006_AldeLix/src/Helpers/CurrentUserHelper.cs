/*
 * Returns the user id from a new TokenManager on each call.
 */
using AldeLix.Services.Auth;

namespace AldeLix.Helpers
{
    public static class CurrentUserHelper
    {
        public static string GetCurrentUserId()
        {
            return new TokenManager().UserId;
        }
    }
}
