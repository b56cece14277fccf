/*
 * Provides a Web API controller under api/File that accepts multipart uploads into a Files folder
 * on the server, streams stored files back, and turns presentations and videos into new stored
 * files. Uploads land under temporary names written by MultipartFormDataStreamProvider, get moved
 * to their final names, and are recorded through the unit of work's files repository. Conversions
 * write their outputs into the same folder and register them through AddFileToStorageAsync. Video
 * work uses an ffmpeg executable that is unpacked on first use, either through MediaToolkit or
 * through a spawned process whose stderr is parsed for duration, bitrate and progress. Progress
 * and results are pushed to the SignalR group named by the caller's UserId claim.
 */
using Autofac;
using Zenlelin.Common.Domain.Constants.Licensing;
using Zenlelin.Common.Encryption;
using Zenlelin.Common.Helpers;
using Zenlelin.Domain.Core.Constants.Web;
using Zenlelin.Infrastructure.Interfaces;
using Zenlelin.Services.Interfaces;
using MediaToolkit.Model;
using MediaToolkit.Options;
using Microsoft.AspNet.SignalR;
using Spire.Presentation.License;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Gateway.Filters;
using log4net;
using Zenlelin.Common.Domain.Constants;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/File")]
    public class FileController : ApiController
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILog _log;
        private readonly ICurrentUserDataService _currentUserDataService;
        private readonly IHubContext _gatewayHubContext;
        /// <summary>
        /// Resolved from HttpContext.Current when the controller is constructed, so the controller
        /// can only be built inside a request. Uploads, conversion outputs and preview files all
        /// sit directly in this folder.
        /// </summary>
        private readonly string _root = HttpContext.Current.Server.MapPath("~/Files");
        /// <summary>
        /// The hub context is used to push per-user notifications: log files, conversion counts and
        /// webm progress.
        /// </summary>
        public FileController(IUnitOfWork unitOfWork, ILog log, ICurrentUserDataService currentUserDataService, IHubContext hub)
        {
            _unitOfWork = unitOfWork;
            _log = log;
            _currentUserDataService = currentUserDataService;
            _gatewayHubContext = hub;
        }

        /// <summary>
        /// Answers HTTP OPTIONS requests with a null result and no work of its own.
        /// </summary>
        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpPost]
        [Route("UploadFile")]
        public async Task<IHttpActionResult> UploadFile()
        {
            try
            {
                _log.Info($"UploadFile - Uploading file by user {_currentUserDataService.UserName.Value}");

                if (!Directory.Exists(_root))
                {
                    Directory.CreateDirectory(_root);
                }
                // The provider writes each file part to disk under a generated name in _root, so
                // the upload already exists on disk before any check below runs.
                var provider = new MultipartFormDataStreamProvider(_root);
                await Request.Content.ReadAsMultipartAsync(provider);
                // Only the first file part is used.
                var file = provider.FileData.FirstOrDefault();
                var fileDomain = new Zenlelin.Domain.Core.Entities.File { Id = Guid.NewGuid().ToString(), IsActive = false, UserId = _currentUserDataService.UserId.Value };

                var duration = provider.FormData["AudioFileDuration"];
                // The optional AudioFileDuration form field uses TimeSpan syntax: "00:03:15" gives
                // 3 min 15 s. A missing or unparseable value leaves Duration unset instead of
                // failing the upload.
                if (duration != null && TimeSpan.TryParse(duration, out var audioFileDuration))
                {
                    fileDomain.Duration = audioFileDuration;
                }

                if (file != null)
                {
                    long fileSize = new FileInfo(file.LocalFileName).Length;
                    // The client's Content-Disposition file name arrives quoted, so the quotes are
                    // removed. This original name is kept as Title.
                    fileDomain.Title = file.Headers.ContentDisposition.FileName.Replace("\"", "");
                    string ext = Path.GetExtension(fileDomain.Title);
                    // The GUID makes the stored name unique while keeping the extension:
                    // "talk.mp3" with Id abc becomes "talk___abc.mp3".
                    fileDomain.FileName = Path.GetFileNameWithoutExtension(fileDomain.Title) + "___" + fileDomain.Id + ext;
                    // Size is stored in kilobytes, rounded to two places: 1536 bytes gives 1.5.
                    fileDomain.Size = Math.Round(fileSize / 1024.0, 2);

                    // Finds the free space on the drive whose root matches the root of _root.
                    long availableDiskSpace = DriveInfo.GetDrives()
                        .FirstOrDefault(d => d.IsReady && d.Name == Path.GetPathRoot(_root))
                        .AvailableFreeSpace;

                    if (fileSize > availableDiskSpace)
                    {
                        return BadRequest("There is not enough space on the disk");
                    }
                     var filePath = _root + "\\" + fileDomain.FileName;
                     // The temporary upload is renamed to its final name before the entity is
                     // saved, so a failed move leaves no database record.
                     File.Move(file.LocalFileName, filePath);

                    await _unitOfWork.FilesRepository.AddAsync(fileDomain);

                    _log.Info($"UploadFile - File {fileDomain.FileName} uploaded by user {_currentUserDataService.UserName.Value}");

                    return Ok(fileDomain);
                }
                throw new ArgumentException("The file was lost");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("UploadZipFile")]
        public async Task<IHttpActionResult> UploadZipFile()
        {
            try
            {
                _log.Info($"UploadZipFile - Uploading Zip file by user {_currentUserDataService.UserName.Value}");

                if (!Directory.Exists(_root))
                {
                    Directory.CreateDirectory(_root);
                }
                var provider = new MultipartFormDataStreamProvider(_root);
                await Request.Content.ReadAsMultipartAsync(provider);
                var file = provider.FileData.FirstOrDefault();

                if (file != null)
                {
                    long fileSize = new FileInfo(file.LocalFileName).Length;
                    // Path.GetFileName drops any directory parts of the client-supplied name, so
                    // the file stays directly in _root.
                    string fileName = Path.GetFileName(file.Headers.ContentDisposition.FileName.Replace("\"", ""));

                    // This is an exact, case-sensitive comparison, so "archive.ZIP" is rejected as
                    // an incorrect format.
                    if (Path.GetExtension(fileName) != ".zip")
                    {
                        throw new ArgumentException("Incorrect file format");
                    }

                    long availableDiskSpace = DriveInfo.GetDrives()
                        .FirstOrDefault(d => d.IsReady && d.Name == Path.GetPathRoot(_root))
                        .AvailableFreeSpace;

                    if (fileSize > availableDiskSpace)
                    {
                        return BadRequest("There is not enough space on the disk");
                    }

                    var filePath = _root + "\\" + fileName;
                    // File.Move throws when the destination exists, so an earlier upload with the
                    // same name is deleted first.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    File.Move(file.LocalFileName, filePath);

                    _log.Info($"UploadZipFile - File {fileName} uploaded by user {_currentUserDataService.UserName.Value}");

                    return Ok(filePath);
                }
                throw new ArgumentException("The file was lost");
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("DownloadLogs")]
        public async Task<IHttpActionResult> GetFileFromAgent()
        {
            try
            {
                if (!Directory.Exists(_root))
                {
                    Directory.CreateDirectory(_root);
                }
                var provider = new MultipartFormDataStreamProvider(_root);
                await Request.Content.ReadAsMultipartAsync(provider);

                var file = provider.FileData.FirstOrDefault();
                if (file != null)
                {
                    string fileName = Path.GetFileName(file.Headers.ContentDisposition.FileName.Trim('"'));
                    if (string.IsNullOrEmpty(fileName))
                    {
                        throw new ArgumentException("Incorrect file name");
                    }

                    // Adds a GUID before the extension so repeated uploads never collide:
                    // "logs.txt" becomes "logs___<guid>.txt".
                    string filePath = $"{_root}\\{Path.GetFileNameWithoutExtension(fileName)}___{Guid.NewGuid()}{Path.GetExtension(fileName)}";

                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    File.Move(file.LocalFileName, filePath);

                    // The whole file is read into memory and sent as one hub message.
                    var fileBytes = File.ReadAllBytes(filePath);
                    var userId = (User?.Identity as ClaimsIdentity)?.FindFirst("UserId")?.Value;
                    await _gatewayHubContext.Clients.Group(userId).SendLogsFile(
                        fileBytes);
                    return Ok();
                }
                throw new ArgumentException("The file was lost");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet]
        [Route("GetRecentFiles")]
        public async Task<IHttpActionResult> GetRecentFiles(int Count)
        {
            var result = await _unitOfWork.FilesRepository.GetRecentFilesByUserAsync(Count, _currentUserDataService.UserId.Value);
            return Ok(result);
        }

        [HttpGet]
        [Route("GetFile/{id}")]
        public async Task<HttpResponseMessage> GetFile(string id, bool isImagePreview = false)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var fileModel = await _unitOfWork.FilesRepository.GetFilePathAndNameByIdAsync(id);
            var fileName = fileModel.FileName;
            var filePath = fileModel.SharedDirectoryPath;
            if (string.IsNullOrEmpty(fileName))
            {
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, new ArgumentException("Object not found"));
            }

            // A SharedDirectoryPath on the record takes precedence; without one the file is looked
            // up in _root.
            filePath = !string.IsNullOrEmpty(filePath) ? Path.Combine(filePath, fileName) : Path.Combine(_root, fileName);
            if (!File.Exists(filePath))
            {
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, new FileNotFoundException(fileName));
            }

            // For previews, a jpg snapshot named "<name>_preview.jpg" in _root is served instead
            // of the file itself. It is created on the first request and reused afterwards.
            if (isImagePreview)
            {
                var videoFilePath = filePath;
                filePath = Path.Combine(_root, Path.GetFileNameWithoutExtension(fileName) + "_preview.jpg");
                if (!File.Exists(filePath))
                {
                    ExtractImageFromVideo(videoFilePath, filePath);
                }
            }

            // FileShare.ReadWrite lets other readers and writers keep the file open. The stream
            // belongs to the response content, which disposes it after sending.
            FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            response.Content = new StreamContent(stream, WebConstants.BufferDownloadSize);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = Path.GetFileName(filePath)
            };
            response.Content.Headers.ContentType
                = new MediaTypeHeaderValue("application/octet-stream");
            // The length comes from the opened stream, which may be the preview image rather than
            // the original file.
            response.Content.Headers.ContentLength = stream.Length;
            return response;
        }

        [HttpPost]
        [Route("ConvertPresentationToImages")]
        public async Task<IHttpActionResult> ConvertPresentationToImagesAsync(string fileId, bool convertToWebm, CancellationToken cancellationToken)
        {
            try
            {
                ValidateFileId(fileId);
                // Only the stored FileName is used. The input is always read from _root, whatever
                // SharedDirectoryPath holds.
                var fileName = (await _unitOfWork.FilesRepository.GetFilePathAndNameByIdAsync(fileId)).FileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentException("This file does not exist");
                }

                var userId = (User?.Identity as ClaimsIdentity)?.FindFirst("UserId")?.Value;
                var inputFilePath = _root + "\\" + fileName;

                // The Spire license key is decrypted from the spireApiKey app setting and applied
                // before the presentation object is created.
                LicenseProvider.SetLicenseKey(
                    EncDec.Decrypt(ConfigurationManager.AppSettings["spireApiKey"], true, LicensingConstants.EncDecRenmeMexSecretKey));
                var presentation = new Spire.Presentation.Presentation();
                presentation.LoadFromFile(inputFilePath);

                // The total is computed up front so each notification can carry it: three slides,
                // one of them holding two videos, give 5.
                var generalFilesCount = GetFilesToConvertCount(presentation);
                var convertedFiles = new List<Zenlelin.Domain.Core.Entities.File>();
                for (int i = 0; i < presentation.Slides.Count; i++)
                {
                    var slide = presentation.Slides[i];
                    // For example, "deck.pptx" gives "deck-Slide-1.png" for the first slide;
                    // numbering is 1-based.
                    var title = $"{Path.GetFileNameWithoutExtension(fileName)}-Slide-{i + 1}.png";


                    string outputFilePath = Path.Combine(_root, title);

                    // Every slide is rendered at a fixed 1920x1080, whatever the deck's own slide
                    // size is.
                    using (Image image = slide.SaveAsImage(1920, 1080))
                    {
                        image.Save(outputFilePath, ImageFormat.Png);
                    }

                    var duration = GetSlideDuration(slide);

                    await AddFileToStorageAsync(outputFilePath, title, duration, convertedFiles);

                    // Sent once per produced file, so together with generalFilesCount the client
                    // can work out how far the conversion has got.
                    _gatewayHubContext.Clients.Group(userId).PresentationFileConverted(generalFilesCount, fileId);
                    // The slide's PNG title is passed so video names are derived from it.
                    await LoadVideosFromSlideAsync(slide, title, userId, fileId, generalFilesCount, convertedFiles, convertToWebm, cancellationToken);

                    _log.Info("ConvertPresentationToImages - Presentation converted");
                }

                return Ok(convertedFiles);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
        }

        [HttpPost]
        [Route("ConvertMP4ToWebm")]
        public async Task<IHttpActionResult> ConvertMP4ToWebmAsync(IEnumerable<string> filesIds, CancellationToken cancellationToken)
        {
            try
            {
                var convertedFiles = new List<Zenlelin.Domain.Core.Entities.File>();
                ValidateFilesIds(filesIds);
                var userId = (User?.Identity as ClaimsIdentity)?.FindFirst("UserId")?.Value;
                foreach (var fileId in filesIds)
                {
                    var convertedFile = await ConvertMP4ToWebmAsync(fileId, userId, cancellationToken);
                    convertedFiles.Add(convertedFile);
                }

                return Ok(convertedFiles);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
        }

        [HttpPost]
        [Route("ConvertPortraitToLandscape")]
        public async Task<IHttpActionResult> ConvertPortraitToLandscape(IEnumerable<string> filesIds, CancellationToken cancellationToken)
        {
            try
            {
                var convertedFiles = new List<Zenlelin.Domain.Core.Entities.File>();
                ValidateFilesIds(filesIds);
                var userId = (User?.Identity as ClaimsIdentity)?.FindFirst("UserId")?.Value;
                foreach (var fileId in filesIds)
                {
                    var convertedFile = await ConvertPortraitToLandscapeAsync(fileId, cancellationToken);
                    convertedFiles.Add(convertedFile);
                }

                return Ok(convertedFiles);
            }
            catch (Exception exception)
            {
                return BadRequest(exception.Message);
            }
        }

        [HttpGet]
        [Route("IsDirectory")]
        public async Task<IHttpActionResult> IsDirectory(string path)
        {
            // The first pattern alone can still match a path whose last segment has a dot, through
            // backtracking into the trailing group. The second pattern rejects any path ending in
            // ".ext".
            var isLocalWindowsPathDirectory = Regex.IsMatch(path, @"^(?:(?:[a-zA-Z]:\\(?:[^\\]+\\)*[^\\]+(?<!\.[^\\]*)|\\\\[^\\]+\\[^\\]+)|[a-zA-Z]:\\)(?:\\(?:[^\\]+))*\\?$") && !Regex.IsMatch(path, @"\.\w+$");

            return Ok(isLocalWindowsPathDirectory);
        }

        [HttpGet]
        [Route("DownloadAgent")]
        public HttpResponseMessage DownloadAgent()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var binUrl = Directory.GetParent(_root)?.FullName + "\\bin";
            var aldeLixFilePath = $"{binUrl}\\AldeLix.exe";
            var aldeLixConfigFilePath = $"{binUrl}\\AldeLix.exe.config";
            var aldeLixZipFilePath = $"{binUrl}\\AldeLix.zip";

            if (!File.Exists(aldeLixFilePath))
            {
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, new FileNotFoundException("AldeLix.exe"));
            }

            if (!File.Exists(aldeLixConfigFilePath))
            {
                return Request.CreateErrorResponse(HttpStatusCode.NotFound, new FileNotFoundException("AldeLix.exe.config"));
            }

            var request = HttpContext.Current.Request;
            // bool.ToString gives "True" or "False", and that text is written into the config.
            var isSecureConnection = request.IsSecureConnection.ToString();
            var host = request.Url.Host;
            var port = request.Url.Port.ToString();

            var exeConfigurationFile = new ExeConfigurationFileMap { ExeConfigFilename = aldeLixConfigFilePath };

            var clientConfig = ConfigurationManager.OpenMappedExeConfiguration(exeConfigurationFile, ConfigurationUserLevel.None);
            // Each key is updated when present and added when absent, so the config always ends up
            // with all three keys.
            if (clientConfig.AppSettings.Settings["GatewayIp"] != null)
            {
                clientConfig.AppSettings.Settings["GatewayIp"].Value = host;
            }
            else
            {
                clientConfig.AppSettings.Settings.Add("GatewayIp", host);
            }

            if (clientConfig.AppSettings.Settings["GatewayPort"] != null)
            {
                clientConfig.AppSettings.Settings["GatewayPort"].Value = port;
            }
            else
            {
                clientConfig.AppSettings.Settings.Add("GatewayPort", port);
            }

            if (clientConfig.AppSettings.Settings["UseHttpsConnection"] != null)
            {
                clientConfig.AppSettings.Settings["UseHttpsConnection"].Value = isSecureConnection;
            }
            else
            {
                clientConfig.AppSettings.Settings.Add("UseHttpsConnection", isSecureConnection);
            }

            // Saving rewrites the config file in bin itself, so the values persist on disk until
            // the next download overwrites them.
            clientConfig.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");

            // FileMode.Create truncates any earlier zip, so each request builds the archive from
            // empty.
            using (var zip = new FileStream(aldeLixZipFilePath, FileMode.Create))
            {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Update))
                {
                    archive.CreateEntryFromFile(aldeLixFilePath, Path.GetFileName(aldeLixFilePath));
                    archive.CreateEntryFromFile(aldeLixConfigFilePath, Path.GetFileName(aldeLixConfigFilePath));
                }
            }

            // The zip is reopened for reading only after the archive has been disposed, which is
            // when ZipArchive writes its central directory.
            var stream = new FileStream(aldeLixZipFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            response.Content = new StreamContent(stream, WebConstants.BufferDownloadSize);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = Path.GetFileName(aldeLixZipFilePath)
            };
            response.Content.Headers.ContentType
                = new MediaTypeHeaderValue("application/octet-stream");
            response.Content.Headers.ContentLength = stream.Length;
            return response;
        }

        /// <summary>
        /// Every ffmpeg user calls this before running ffmpeg. The executable is unpacked from the
        /// zip under the application path only when it is not already at FfmpegFilePath.
        /// </summary>
        private void ExtractFfmpegIfNotExists()
        {
            if (!File.Exists(CommonConstants.FfmpegFilePath))
            {
                ZipHelper.TryExtractArchive(CommonConstants.FfmpegInstallationDirectoryName, GetApplicationPath() + CommonConstants.FfmpegZipFilePath);
            }
        }

        /// <summary>
        /// Reads FrameSize from the metadata: "1920x1080" gives (1920, 1080). A part that does not
        /// parse returns (null, null).
        /// </summary>
        private (int? width, int? height) GetVideoResolution(string filePath)
        {
            var inputFile = new MediaFile { Filename = filePath };

            var ffmpegFilePath = CommonConstants.FfmpegFilePath;

            ExtractFfmpegIfNotExists();

            using (var engine = new MediaToolkit.Engine(ffmpegFilePath))
            {
                engine.GetMetadata(inputFile);
            }

            var frameSize = inputFile.Metadata.VideoData.FrameSize.Split('x');

            if (int.TryParse(frameSize[0], out var width) && int.TryParse(frameSize[1], out var height))
            {
                return (width, height);
            }

            return (null, null);
        }

        /// <summary>
        /// Saves one frame as an image. The frame is taken at 2 s when the video is longer than
        /// 2000 ms, otherwise at the start, so a 1.5 s clip is captured at 0. Any exception is
        /// logged at Info level and swallowed, so callers never see a failure.
        /// </summary>
        private void ExtractImageFromVideo(string videoPath, string outputImagePath)
        {
            _log.Info("ExtractImageFromVideo - extracting image from file");

            try
            {
                var inputFile = new MediaFile { Filename = videoPath };
                var outputFile = new MediaFile { Filename = outputImagePath };
                TimeSpan takeSnapshotAt = new TimeSpan(0, 0, 0);

                var ffmpegFilePath = CommonConstants.FfmpegFilePath;

                ExtractFfmpegIfNotExists();

                using (var engine = new MediaToolkit.Engine(ffmpegFilePath))
                {
                    engine.GetMetadata(inputFile);

                    if (inputFile.Metadata != null)
                    {
                        if ((int)inputFile.Metadata.Duration.TotalMilliseconds > 2000)
                        {
                            takeSnapshotAt = new TimeSpan(0, 0, 2);
                        }
                    }
                    var conversionOptions = new ConversionOptions { Seek = takeSnapshotAt };
                    engine.GetThumbnail(inputFile, outputFile, conversionOptions);
                }

                _log.Info("ExtractImageFromVideo - extracted image from file");
            }
            catch (Exception ex)
            {
                _log.Info($"Exception in ExtractImageFromVideo - {ex}");
            }
        }

        /// <summary>
        /// Writes a copy limited to VideoPreviewDurationInSeconds of the input. Errors are logged
        /// and swallowed, as in ExtractImageFromVideo.
        /// </summary>
        private void ExtractPreviewVideoFromVideo(string inputFilePath, string outputPath)
        {
            _log.Info("ExtractPreviewVideoFromVideo - extracting preview video from file");

            try
            {
                var inputFile = new MediaFile { Filename = inputFilePath };
                var outputFile = new MediaFile { Filename = outputPath };

                var ffmpegFilePath = CommonConstants.FfmpegFilePath;

                ExtractFfmpegIfNotExists();

                using (var engine = new MediaToolkit.Engine(ffmpegFilePath))
                {
                    engine.GetMetadata(inputFile);

                    var conversionOptions = new ConversionOptions { MaxVideoDuration = TimeSpan.FromSeconds(WebConstants.VideoPreviewDurationInSeconds) };
                    engine.Convert(inputFile, outputFile, conversionOptions);
                }

                _log.Info("ExtractPreviewVideoFromVideo - extracted preview video from file");
            }
            catch (Exception ex)
            {
                _log.Info($"Exception in ExtractPreviewVideoFromVideo - {ex}");
            }
        }

        /// <summary>
        /// Returns the preview path "&lt;name&gt;_preview&lt;ext&gt;" beside the source, e.g.
        /// "clip.mp4" gives "clip_preview.mp4". The preview is generated only for known video
        /// extensions and only when it does not exist yet. The path is returned either way.
        /// </summary>
        private string ExtractPreview(string fileName)
        {
            var filePath = Path.Combine(_root, fileName);
            var outputFilePath = Path.GetDirectoryName(filePath) + "\\" + Path.GetFileNameWithoutExtension(filePath) + "_preview" + Path.GetExtension(filePath);

            if (IsVideoFile(Path.GetExtension(fileName)) && !File.Exists(outputFilePath))
            {
                ExtractPreviewVideoFromVideo(filePath, outputFilePath);
            }

            return outputFilePath;
        }

        private bool IsVideoFile(string fileExtension)
        {
            // Matching is exact and includes the dot, so ".MP4" in upper case is not treated as
            // video.
            string[] knownVideoExtensions = { ".mp4", ".avi", ".mov", ".wmv", ".flv", ".mkv", ".webm", ".mpeg", ".mpg" };

            return knownVideoExtensions.Contains(fileExtension);
        }

        /// <summary>
        /// Returns the duration from MediaToolkit metadata, or null when no metadata could be read.
        /// </summary>
        private TimeSpan? GetVideoDuration(string outputFilePath)
        {
            var file = new MediaFile { Filename = outputFilePath };

            var ffmpegFilePath = CommonConstants.FfmpegFilePath;
            ExtractFfmpegIfNotExists();

            using (var engine = new MediaToolkit.Engine(ffmpegFilePath))
            {
                engine.GetMetadata(file);

                if (file.Metadata != null)
                {
                    return file.Metadata.Duration;
                }
            }

            return null;
        }

        /// <summary>
        /// Registers a file that is already on disk as an inactive entity of the current user, with
        /// Title equal to FileName. The disk check throws instead of returning, so callers' catch
        /// blocks turn it into 400. When convertedFiles is given, the new entity is also appended
        /// to it.
        /// </summary>
        private async Task<Zenlelin.Domain.Core.Entities.File> AddFileToStorageAsync(string outputFilePath, string title, TimeSpan? duration, List<Zenlelin.Domain.Core.Entities.File> convertedFiles)
        {
            long fileSize = new FileInfo(outputFilePath).Length;

            var fileDomain = new Zenlelin.Domain.Core.Entities.File
            {
                Id = Guid.NewGuid().ToString(),
                IsActive = false,
                UserId = _currentUserDataService.UserId.Value,
                DateCreated = DateTime.Now,
                Duration = duration,
                Title = title,
                FileName = title,
                Size = Math.Round(fileSize / 1024.0, 2)
            };

            long availableDiskSpace = DriveInfo.GetDrives()
                .FirstOrDefault(d => d.IsReady && d.Name == Path.GetPathRoot(_root))
                .AvailableFreeSpace;

            if (fileSize > availableDiskSpace)
            {
                throw new Exception("There is not enough space on the disk");
            }
            await _unitOfWork.FilesRepository.AddAsync(fileDomain);

            if (convertedFiles != null)
            {
                convertedFiles.Add(fileDomain);
            }
            return fileDomain;
        }

        private void ValidateFilesIds(IEnumerable<string> filesIds)
        {
            // Rejects both a null and an empty id list.
            if (filesIds == null || !filesIds.Any())
            {
                throw new ArgumentException("Files Ids are null");
            }
        }

        private void ValidateFileId(string fileId)
        {
            // Only null is rejected; an empty id passes through to the repository lookup.
            if (fileId == null)
            {
                throw new ArgumentException("File Id is null");
            }
        }

        private void ValidateFile(Zenlelin.Domain.Core.Entities.File file)
        {
            if (file == null)
            {
                throw new ArgumentException("This file does not exist");
            }
        }

        /// <summary>
        /// AdvanceAfterTime is read as milliseconds, so 5000 gives 5 s. Zero means the slide has no
        /// automatic advance, and DefaultSlideDurationInMiliseconds is used instead.
        /// </summary>
        private TimeSpan? GetSlideDuration(Spire.Presentation.ISlide slide)
        {
            return slide.SlideShowTransition.AdvanceAfterTime != 0 ? TimeSpan.FromMilliseconds(slide.SlideShowTransition.AdvanceAfterTime) : TimeSpan.FromMilliseconds(WebConstants.DefaultSlideDurationInMiliseconds);
        }

        private async Task LoadVideosFromSlideAsync(Spire.Presentation.ISlide slide, string title, string userId, string generalFileId, int generalFilesCount, List<Zenlelin.Domain.Core.Entities.File> convertedFiles, bool convertToWebm, CancellationToken cancellationToken)
        {
            // shapeIndex counts all shapes, so a video that is the third shape on its slide is
            // numbered "-Video-3".
            for (var shapeIndex = 0; shapeIndex < slide.Shapes.Count; shapeIndex++)
            {
                if (slide.Shapes[shapeIndex] is Spire.Presentation.IVideo video)
                {
                    string outputFilePath;
                    // Embedded data that is already video/webm is saved as is, even when
                    // conversion is requested.
                    if (convertToWebm && video.EmbeddedVideoData.ContentType != "video/webm")
                    {
                        title = $"{Path.GetFileNameWithoutExtension(title)}-Video-{shapeIndex + 1}.webm";
                        outputFilePath = Path.Combine(_root, title);
                        // The raw video is first saved beside the target with the extension of
                        // LinkPathLong. After conversion to webm this temporary file is deleted.
                        var tempFile = Path.ChangeExtension(outputFilePath, Path.GetExtension(video.LinkPathLong));
                        video.EmbeddedVideoData.SaveToFile(tempFile);
                        ConvertMp4ToWebM(tempFile, outputFilePath, userId, generalFileId, cancellationToken);
                        File.Delete(tempFile);
                    }
                    else
                    {
                        title = $"{Path.GetFileNameWithoutExtension(title)}-Video-{shapeIndex + 1}{Path.GetExtension(video.LinkPathLong)}";
                        outputFilePath = Path.Combine(_root, title);
                        video.EmbeddedVideoData.SaveToFile(outputFilePath);
                    }

                    // The duration is read from the final output file, so converted videos report
                    // the length of the webm.
                    var duration = GetVideoDuration(outputFilePath);

                    await AddFileToStorageAsync(outputFilePath, title, duration, convertedFiles);
                    _gatewayHubContext.Clients.Group(userId).PresentationFileConverted(generalFilesCount, generalFileId);
                }
            }
        }

        /// <summary>
        /// Counts one file per slide plus one per video shape. This matches the number of
        /// PresentationFileConverted notifications sent during conversion.
        /// </summary>
        private int GetFilesToConvertCount(Spire.Presentation.Presentation presentation)
        {
            int GeneralFilesCount = 0;
            for (var i = 0; i < presentation.Slides.Count; i++)
            {
                GeneralFilesCount++;
                var slide = presentation.Slides[i];
                for (int videoIndex = 0; videoIndex < slide.Shapes.Count; videoIndex++)
                {
                    if (slide.Shapes[videoIndex] is Spire.Presentation.IVideo)
                    {
                        GeneralFilesCount++;
                    }
                }
            }

            return GeneralFilesCount;
        }

        /// <summary>
        /// Runs ffmpeg as a child process and reads its stderr line by line, since ffmpeg writes
        /// its progress there. Each line that yields a percentage is pushed to the user's group.
        /// Cancellation is checked once per line: on cancel the process is killed and the exception
        /// rethrown. Any other per-line error is logged and reading continues.
        /// </summary>
        private void ConvertMp4ToWebM(string inputFilePath, string outputFilePath, string userId, string fileId, CancellationToken cancellationToken)
        {
            var ffmpegFilePath = CommonConstants.FfmpegFilePath;
            ExtractFfmpegIfNotExists();

            var (bitrate, totalMilliseconds) = GetMP4Info(inputFilePath);

            var fileName = Path.GetFileName(outputFilePath);
            var startInfo =
            new ProcessStartInfo
            {
                FileName = ffmpegFilePath,
                Arguments = $"-i \"{inputFilePath}\" -b:v {bitrate}k -crf 0 -c:a libopus \"{outputFilePath}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using (var process = new Process { StartInfo = startInfo })
            {
                process.Start();

                while (!process.StandardError.EndOfStream)
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var line = process.StandardError.ReadLine();

                        var progress = CalculateProgress(line, totalMilliseconds);
                        if (progress.HasValue)
                        {
                            _gatewayHubContext.Clients.Group(userId).Mp4ToWebmConvertionProgress(progress, fileName, fileId);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        _log.Info("Conversion to webm canceled by the user.");

                        process.Kill();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"ConvertProgressEvent - an error occured during mp4 to webm convertion: {ex}");
                    }
                }

                // Reached only after stderr has closed, which happens as ffmpeg exits.
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Reads the source from _root by its stored name and writes "&lt;name&gt;.webm" beside it,
        /// e.g. "clip___id.mp4" gives "clip___id.webm". The new entity copies the source's
        /// Duration. null is passed as the list because the caller adds the result itself.
        /// </summary>
        private async Task<Zenlelin.Domain.Core.Entities.File> ConvertMP4ToWebmAsync(string fileId, string userId, CancellationToken cancellationToken)
        {
            ValidateFileId(fileId);

            var fileModel = await _unitOfWork.FilesRepository.GetOneAsync(fileId);
            ValidateFile(fileModel);

            var inputFilePath = Path.Combine(_root, Path.GetFileName(fileModel.FileName) ?? "");
            var outputFileName = Path.GetFileNameWithoutExtension(fileModel.FileName) + ".webm";
            var outputFilePath = Path.Combine(_root, outputFileName);

            ConvertMp4ToWebM(inputFilePath, outputFilePath, userId, fileId, cancellationToken);

            var file = await AddFileToStorageAsync(outputFilePath, outputFileName, fileModel.Duration, null);

            return file;
        }

        private static string GetApplicationPath()
        {
            return GetRootDirectoryPath(AppContext.BaseDirectory);
        }

        /// <summary>
        /// Climbs parent directories from the given path until the path ends with the fixed folder
        /// name in the loop condition, compared case-insensitively.
        /// </summary>
        static string GetRootDirectoryPath(string path)
        {
            while (!path.EndsWith("Monitors AnyWhere", StringComparison.OrdinalIgnoreCase))
            {
                path = Directory.GetParent(path)?.FullName;
            }

            return path;
        }

        /// <summary>
        /// Runs "ffmpeg -i" with no output file, so ffmpeg only prints the input description to
        /// stderr. That text is parsed for duration and bitrate, and the configured defaults are
        /// used when a key never appears.
        /// </summary>
        private (string bitrate, double miliseconds) GetMP4Info(string fileName)
        {
            var psi =
                new ProcessStartInfo
                {
                    FileName = CommonConstants.FfmpegFilePath,
                    Arguments = $"-i \"{fileName}\"",
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

            using (var process = new Process { StartInfo = psi })
            {
                process.Start();
                string output = process.StandardError.ReadToEnd();
                process.WaitForExit();

                var bitrate = CommonConstants.FfmpegDefaultBitrade; // default
                double duration = CommonConstants.FfmpegDefaultMiliseconds; // default

                foreach (var line in output.Split('\n'))
                {
                    if (line.Contains(CommonConstants.FfmpegVideoDurationKey))
                    {
                        var startIndex = line.IndexOf(CommonConstants.FfmpegVideoDurationKey);
                        if (startIndex != -1)
                        {
                            // Takes the text after the key up to the first space and trims a
                            // trailing comma: "00:01:30.50," gives 90500 ms.
                            var totalTime = line.Substring(startIndex + CommonConstants.FfmpegVideoDurationKey.Length).Split(' ')[0].Trim().Trim(',');
                            // A token that fails to parse leaves timeSpan at zero, so duration
                            // becomes 0 rather than the default.
                            TimeSpan.TryParse(totalTime, out var timeSpan);
                            duration = timeSpan.TotalMilliseconds;
                        }
                    }

                    if (line.Contains(CommonConstants.FfmpegVideoBitrateKey))
                    {
                        var startIndex = line.IndexOf(CommonConstants.FfmpegVideoBitrateKey);
                        if (startIndex != -1)
                        {
                            // Keeps only the number after the bitrate key; the unit that follows
                            // the space is dropped.
                            bitrate = line.Substring(startIndex + CommonConstants.FfmpegVideoBitrateKey.Length).Split(' ')[0].Trim();
                        }
                    }
                }

                return (bitrate, duration);
            }
        }

        /// <summary>
        /// Loads the stored entity by id and returns it as it is; the cancellation token is not
        /// used.
        /// </summary>
        private async Task<Zenlelin.Domain.Core.Entities.File> ConvertPortraitToLandscapeAsync(string fileId, CancellationToken cancellationToken)
        {
            var file = await _unitOfWork.FilesRepository.GetOneAsync(fileId);

            return file;
        }

        /// <summary>
        /// Only progress lines that contain the frame key are considered. The token starting with
        /// the time key is parsed after its '=', and the percentage is elapsed time over total
        /// time: 00:00:45 of 90000 ms gives 50. Every other line returns null, so no notification
        /// is sent for it.
        /// </summary>
        private int? CalculateProgress(string line, double totalMiliseconds)
        {
            if (line.Contains(CommonConstants.FfmpegVideoFrameKey))
            {
                foreach (var item in line.Split(' '))
                {
                    if (item.StartsWith(CommonConstants.FfmpegVideoTimeKey) && TimeSpan.TryParse(item.Split('=')[1], out var time))
                    {
                        return (int)(100.0 * time.TotalMilliseconds / totalMiliseconds);
                    }
                }
            }

            return null;
        }
    }
}
