/*
 * Builds, downloads, imports and clears data backups through IBackupService. The download asks the
 * service to create an archive, opens the resulting file for reading, and streams it back as an
 * octet-stream attachment named after the file. Any failure in that download is logged through
 * log4net and rethrown. Import and clear only await the service and return 200 OK.
 */
namespace Gateway.Areas.Admin.Controllers
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Web.Http;
    using Zenlelin.Domain.Core.Constants.Web;
    using Filters;
    using log4net;
    using Zenlelin.Services.Interfaces;

    [CustomAuthorize(Roles = "Administrator")]
    [RoutePrefix("api/Admin/backups")]
    public class BackupsController : ApiController
    {
        private readonly IBackupService _backupService;
        private readonly ILog _log;

        public BackupsController(IBackupService backupService, ILog log)
        {
            _backupService = backupService;
            _log = log;
        }

        [HttpGet]
        [Route]
        public async Task<HttpResponseMessage> GetBackupFileAsync([FromUri]bool isMediaIncluded, [FromUri]string password)
        {
            try
            {
                string fileName = await _backupService.CreateDataArchiveAsync(isMediaIncluded, password);
                
                // The archive name returned above is resolved to a full path by a second service
                // call, and FileMode.Open throws if no file exists there.
                FileStream backupStream = new FileStream(
                    await _backupService.GetFullPathToBackupExportFileAsync(fileName),
                    FileMode.Open,
                    FileAccess.Read
                );
                
                HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StreamContent(backupStream)
                };

                responseMessage.Content.Headers.ContentDisposition = 
                    new System.Net.Http.Headers.ContentDispositionHeaderValue(WebConstants.ContentDispositionHeaderValue)
                    {
                        FileName = fileName
                    };
                
                responseMessage.Content.Headers
                    .Add(WebConstants.AccessControlHeaderName, WebConstants.AccessControlHeaderValue);
                
                responseMessage.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The length is read from the open stream, so the header matches the file size at
                // the time of the request.
                responseMessage.Content.Headers.ContentLength = backupStream.Length;
                
                return responseMessage;
            }
            catch (Exception ex)
            {
                _log.Error($"Backup error: {ex}");
                // Rethrows the original exception with its stack trace intact, so logging does not
                // swallow the failure.
                throw;
            }
        }

        /// <summary>
        /// password is a simple type with no binding attribute, so Web API binds it from the query
        /// string.
        /// </summary>
        [HttpPost]
        [Route("import-backup")]
        public async Task<IHttpActionResult> ImportDataFromBackupFile(string password)
        {
            await _backupService.ImportDataFromBackupFile(password);
            return Ok();
        }

        /// <summary>
        /// Shares the empty route with the download action and is told apart only by the DELETE
        /// verb.
        /// </summary>
        [HttpDelete]
        [Route]
        public async Task<IHttpActionResult> ClearExportDirectory()
        {
            await _backupService.ClearExportBackupFolder();
            return Ok();
        }
    }
}
