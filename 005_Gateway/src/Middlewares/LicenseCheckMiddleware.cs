/*
 * Blocks authenticated requests with HTTP 423 when the product license check fails, except for a
 * few path prefixes. The check combines registry license state, version comparison, fake-license
 * detection and the evaluation period, and any failing condition returns false. A positive result
 * is kept for five minutes in static fields shared by all instances, so most requests skip the
 * registry work. A failure or an exception is worked out again on the next call. Unauthenticated
 * requests pass through untouched, so the check depends on earlier middleware setting the request
 * user.
 */
using log4net;
using Zenlelin.Common.Domain.Constants.Licensing;
using Zenlelin.Common.Domain.Enums.Licensing;
using Zenlelin.Common.Licensing;
using Zenlelin.Common.Registry;
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Gateway.Middlewares
{
    public class LicenseCheckMiddleware : OwinMiddleware
    {
        private readonly ILog _log;
        /// <summary>
        /// Shared by every instance. Only a true value is ever read back; false results are stored
        /// but not consulted.
        /// </summary>
        private static bool? _cachedLicenseStatus = null;
        private static DateTime _cacheExpirationTime = DateTime.MinValue;

        /// <summary>
        /// Matched as case-insensitive prefixes, so "/API/account/login" and "/swagger/ui" are
        /// exempt.
        /// </summary>
        private static readonly HashSet<string> excludedPaths = new HashSet<string>(new[]
            {
                "/swagger",
                "/api/licenses",
                "/api/Monitor",
                "/api/Account"
            }, StringComparer.OrdinalIgnoreCase);

        public LicenseCheckMiddleware(OwinMiddleware next)
            : base(next)
        {
            _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (context?.Request?.User?.Identity?.IsAuthenticated == true)
            {
                if (!IsExcludedPath(context.Request.Path.ToString()))
                {
                    if (!CheckLicenseStatus())
                    {
                        _log.Info("License is not active");
                        // 423 means Locked; the body is a plain-text message.
                        context.Response.StatusCode = 423;
                        await context.Response.WriteAsync("License is not active");
                        return;
                    }
                }
            }

            await this.Next.Invoke(context);
        }

        private bool CheckLicenseStatus()
        {
            try
            {
                // A cached success is reused until the five-minute expiry set below passes. The
                // inner test holds for any time after the cache was written.
                if (_cachedLicenseStatus.HasValue && _cachedLicenseStatus.Value && DateTime.Now < _cacheExpirationTime)
                {
                    if (DateTime.Now.AddMinutes(5) > _cacheExpirationTime) { return _cachedLicenseStatus.Value; }
                }

                bool expired = false;
                bool isLicensed = LicenseManager.IsLicensed(SoftwareTypes.RenmeMex);
                if (isLicensed)
                {
                    // An app version lower than the licensed version fails at once.
                    if (LicenseManager.IsAppVersionLessThenLicenseVersion(SoftwareTypes.RenmeMex))
                    {
                        _cachedLicenseStatus = false;
                        return false;
                    }

                    var licenseExpirationDate = LicenseRegistryManager.GetLicenseExpirationDate(SoftwareTypes.RenmeMex, LicenseExpirationTypes.License);
                    // Counts as expired only when the license version is below the app version and
                    // the user is not a developer.
                    expired = LicenseManager.IsLicenseVersionLessThenAppVersion(SoftwareTypes.RenmeMex) && !LicenseRegistryManager.IsUserDeveloper(SoftwareTypes.RenmeMex);
                    if (licenseExpirationDate.HasValue)
                    {
                        // Whole days between today and the expiration date: expiring tomorrow
                        // gives 1, today gives 0, yesterday gives -1. Only a value of 0 or less
                        // together with the expired flag fails.
                        int licenseDaysLeft = (int)(licenseExpirationDate.Value.Date - DateTime.Today.Date).TotalDays;

                        if (licenseDaysLeft <= 0 && expired)
                        {
                            _cachedLicenseStatus = false;
                            return false;
                        }
                    }

                    bool isFake = LicenseRegistryManager.IsFakeLicense(licenseExpirationDate, expired);
                    if (isFake)
                    {
                        _cachedLicenseStatus = false;
                        return false;
                    }
                }

                //check evaluation licence
                string evaluationRecordExist = LicenseRegistryManager.GetExpirationDateRegistryRecord();
                // Evaluation state is read whether or not a full license exists.
                int? evaluationDaysLeft = LicenseManager.GetEvaluationDaysLeft(SoftwareTypes.RenmeMex, LicensingConstants.EncDecRenmeMexSecretKey, true);
                bool expirationDateRecordNotExist = evaluationRecordExist == null;

                //if license is evaluation
                if (!expired && evaluationRecordExist != null)
                {
                    //check evaluation expiration
                    var evaluationExpirationDate = LicenseRegistryManager.GetLicenseExpirationDate(SoftwareTypes.RenmeMex, LicenseExpirationTypes.Evaluation);
                    if (evaluationExpirationDate != null)
                    {
                        if (evaluationExpirationDate.Value.Date <= DateTime.Today.Date)
                        {
                            _cachedLicenseStatus = false;
                            return false;
                        }
                    }
                }


                // This fails only when all three hold: no license, no evaluation days and no
                // evaluation record.
                if (!isLicensed && !evaluationDaysLeft.HasValue && expirationDateRecordNotExist)
                {
                    _cachedLicenseStatus = false;
                    return false;
                }

                _cachedLicenseStatus = true;
                // Only this success path sets the five-minute window that the check at the top
                // reads.
                _cacheExpirationTime = DateTime.Now.AddMinutes(5);
                return true;
            }
            catch (Exception ex)
            {
                // An exception is logged and falls through to false, so the request gets 423.
                _log.Error(ex);
            }

            return false;
        }

        private bool IsExcludedPath(string requestPath)
        {
            return excludedPaths.Any(excludePath => requestPath.StartsWith(excludePath, StringComparison.OrdinalIgnoreCase));
        }
    }
}
