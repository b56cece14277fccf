/*
 * Keeps the machine's schedules and playlist media in step with the server through one shared
 * instance. SynchWithServer pulls a package from the server, saves it through the JSON base class,
 * downloads the files its playlist items link to, and then replaces the stored schedules in the
 * repository. SynchFiles can also be called on its own: it refetches the package when an item
 * lacks links, skips files already on disk or already queued, and downloads the rest in parallel.
 * The two properties read the saved package back, and DeleteAllPlaylistData empties the download
 * folder.
 */
using Zenlelin.Domain.Core.ViewModels.MachineViewModels;
using AldeLix.DraroLio.Data_management;
using AldeLix.DraroLio.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zenlelin.Domain.Core;
using Zenlelin.Domain.Core.Entities;
using log4net;

namespace AldeLix.Services.Singletones
{
    /// <summary>
    /// The private constructor and the static field make this the only instance, and the base class
    /// reads and writes the package under ConfigFilename.
    /// </summary>
    public class SynchService : JSONActions<MachineSynchPackage>
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        private static readonly SynchService instance = new SynchService();
        private static readonly object padlock = new object();
        /// <summary>
        /// Lets only one SynchFiles run at a time, so two callers cannot both see the same file as
        /// missing and queue it twice.
        /// </summary>
        private static readonly object _synchRoot = new object();

        private SynchService()
        {
        }

        protected override string ConfigFilename
        {
            get
            {
                // SynchronizedSchedules passes this relative name straight to File.Exists, which
                // resolves it against the current working directory.
                return "synch.json";
            }
        }

        public static SynchService Instance
        {
            get
            {
                // The field is set by the static initializer before any access, so the lock only
                // wraps a read.
                lock (padlock)
                {
                    return instance;
                }
            }
        }

        public List<Schedule> SynchronizedSchedules
        {
            get
            {
                // Returns null when the file is missing, when the saved package reads as null, or
                // when the package has no schedule list.
                if (File.Exists(ConfigFilename))
                {
                    return instance.ReadInstance()?.ActiveSchedules;
                }
                else return null;
            }
        }

        public List<Monitor> SynchronizedScreens
        {
            get
            {
                if (FileExist())
                {
                    return instance.ReadInstance()?.MonitorProfiles;
                }
                else
                    return null;
            }
        }

        public static void SynchWithServer()
        {
            var res = ServerInteractionProvider.SynchMachineWithServer();

            // A null reply leaves the saved package, the downloaded files and the repository as
            // they were.
            if (res == null) return;

            instance.WriteInstance(res);

            // A schedule whose Playlist or PlaylistItems is null adds no items; ToList never
            // returns null, so the check below always passes.
            var items = res.ActiveSchedules.SelectMany(p => p.Playlist?.PlaylistItems?.Where(i => i?.PlaylistItemLinks?.Any(l => l?.File != null) == true) ?? Enumerable.Empty<PlaylistItem>()).ToList();

            if (items != null)
                SynchFiles(items);

            // Runs only after the downloads end, because the Parallel.ForEach in SynchFiles blocks
            // until every fetch has finished.
            var unitOfWork = new UnitOfWork();
            unitOfWork.SchedulesRepository.ReWriteAll(res.ActiveSchedules);

        }

        /// <summary>
        /// Gets files from server
        /// </summary>

        public static void SynchFiles(List<PlaylistItem> items)
        {
            lock (_synchRoot)
            {
                if (items == null)
                {
                    return;
                }

                // An item without links cannot be matched to its files, so the whole list is
                // rebuilt from a fresh server package, which is also saved. The new list keeps
                // items that have any link marked IsFile, not items that have any link with a
                // File.
                if (items != null &&
                        items.Any() == true &&
                        items.Any(i => i.PlaylistItemLinks == null))
                {
                    //Unlucy - get items from server with playlist links
                    var res = ServerInteractionProvider.SynchMachineWithServer();

                    if (res != null)
                    {
                        instance.WriteInstance(res);

                        items = res.ActiveSchedules.SelectMany(p => p.Playlist?.PlaylistItems?.Where(i => i?.PlaylistItemLinks?.Any(l => l?.IsFile == true) == true) ?? Enumerable.Empty<PlaylistItem>()).ToList();
                    }
                }

                string filesFolderPath = DirectoryHelper.GetPlaylistDataFilesPath();
                DirectoryHelper.EnsurePath(filesFolderPath);

                if (items != null &&
                        items.Any())
                {
                    // Example: item A links file 5 and item B links files 5 and 7, and none of
                    // them is on disk. A is queued for file 5. B's link to file 5 is skipped
                    // because A already covers it, but its link to file 7 queues B. An item's own
                    // links also stop it from being queued twice.
                    List<PlaylistItem> itemsToList = new List<PlaylistItem>();

                    // An item still lacking links here (the server gave no fresh copy) is skipped.
                    IEnumerable<PlaylistItem> itemWithFiles = items.Where(x => x.PlaylistItemLinks != null && (x.PlaylistItemLinks.Any(l => l.File != null) || x.RssConfigs?.File != null));

                    foreach (PlaylistItem itemWithFilesItem in itemWithFiles)
                    {
                        foreach (PlaylistItemLink file in itemWithFilesItem.PlaylistItemLinks)
                        {
                            if (file.File != null)
                            {
                                bool isFileDownloaded = File.Exists(Path.Combine(filesFolderPath, file.File.FileName));
                                // An item is queued only when no queued item links the same file.
                                if (itemsToList.All(x => x.PlaylistItemLinks.All(pil => pil.FileId != file.FileId)) &&
                                        !isFileDownloaded)
                                {
                                    itemsToList.Add(itemWithFilesItem);
                                }
                            }
                        }

                        if (itemWithFilesItem.RssConfigs?.File != null)
                        {
                            if (itemWithFilesItem.RssConfigs.File.FileName != null)
                            {
                                bool isFileDownloaded = File.Exists(Path.Combine(filesFolderPath, itemWithFilesItem.RssConfigs.File.FileName));


                                // The item is queued once, and only when no queued item links
                                // the feed file or has it as its own feed file.
                                if (!itemsToList.Contains(itemWithFilesItem) &&
                                    itemsToList.All(x => x.PlaylistItemLinks.All(pil => pil.FileId != itemWithFilesItem.RssConfigs.File.Id) && x.RssConfigs?.File?.Id != itemWithFilesItem.RssConfigs.File.Id) &&
                                    !isFileDownloaded)
                                {
                                    itemsToList.Add(itemWithFilesItem);
                                }
                            }
                        }
                    }

                    try
                    {
                        // Parallel.ForEach waits for every fetch and wraps their failures in one
                        // AggregateException. That exception is logged here, so no failure reaches
                        // the caller.
                        Parallel.ForEach(itemsToList, item => ServerInteractionProvider.FetchFileFromServer(item));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error while fetching files from server", ex);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes all files in downloads folder
        /// </summary>
        public static void DeleteAllPlaylistData()
        {
            string filesFolderPath = DirectoryHelper.GetPlaylistDataFilesPath();
            try
            {
                // GetFiles lists only the top-level files, so subfolders stay. Any failure, such
                // as a missing folder, ends the loop, and the files it has not reached remain.
                string[] filePaths = Directory.GetFiles(filesFolderPath);
                foreach (var filePath in filePaths)
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while getting playlist data", ex);
            }
        }

    }
}
