using System;
using Microsoft.AspNet.Identity.EntityFramework;
using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Web.Data
{
    /// <summary>
    /// A user of the Gateway: a row of AspNetUsers with the account settings the sign-in checks read.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        public AccountStatus AccountStatus { get; set; }

        public bool IsActive { get; set; }

        public bool ShouldConfirmEmail { get; set; }

        public bool ShouldPasswordExpire { get; set; }

        public DateTime LastPasswordUpdateDate { get; set; }

        public DateTime? LastLoginDate { get; set; }

        public bool ShouldAcceptLegalConsent { get; set; }

        public bool IsLegalConsentAccepted { get; set; }

        public int? CompanyId { get; set; }
    }
}
