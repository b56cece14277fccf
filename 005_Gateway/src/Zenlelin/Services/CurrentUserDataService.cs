using System;
using System.Security.Claims;
using System.Threading;
using System.Web;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// The signed-in user of the current request, from the claims the token endpoints and the API-key middleware
    /// issue (UserId, Email); the company is looked up.
    /// </summary>
    public class CurrentUserDataService : ICurrentUserDataService
    {
        public CurrentUserDataService(IUnitOfWork unitOfWork)
        {
            UserId = new Lazy<string>(() => FindClaim("UserId"));
            UserName = new Lazy<string>(() => FindClaim("Email"));
            CompanyId = new Lazy<int?>(() => UserId.Value == null ? null : unitOfWork.UserRepository.GetCompanyByUser(UserId.Value));
        }

        public Lazy<string> UserId { get; }

        public Lazy<string> UserName { get; }

        public Lazy<int?> CompanyId { get; }

        private static string FindClaim(string claimType)
        {
            var principal = HttpContext.Current != null ? HttpContext.Current.User : Thread.CurrentPrincipal;
            return (principal?.Identity as ClaimsIdentity)?.FindFirst(claimType)?.Value;
        }
    }
}
