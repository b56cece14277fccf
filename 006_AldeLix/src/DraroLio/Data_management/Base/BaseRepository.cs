/*
 * Persists one DataSet to a single JSON file named data.json inside ConfigFolder, and supplies the
 * read and write overrides for the JSONActions base. Each derived repository follows the same
 * pattern. ReadInstance loads the whole file, the caller changes the returned object, and
 * WriteInstance serializes the whole object back over the file. The lock object is static, so all
 * derived repositories and all their instances share it, but it is held only for one read or one
 * write.
 */
using log4net;
using Zenlelin.Domain.Core;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace AldeLix.DraroLio.Data_management.Base
{
    public class BaseRepository : JSONActions<DataSet>
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object _readWriteLocker = new object();

        protected override string ConfigFilename { get { return "data.json"; } }

        protected override DataSet ReadInstance()
        {
            lock (_readWriteLocker)
            {
                string path = Path.Combine(ConfigFolder, ConfigFilename);

                if (File.Exists(path))
                {
                    // Malformed JSON or a read failure is not caught here and propagates to the
                    // caller.
                    DataSet instance = JsonConvert.DeserializeObject<DataSet>(File.ReadAllText(path));

                    if (instance != null)
                    {
                        return instance;
                    }
                    else
                    {
                        log.Error($"ReadInstance method has read null data. StackTrace: {Environment.StackTrace}");
                    }
                }

                // Reached when the file is missing or deserializes to null, so callers get a new
                // DataSet instead of null.
                return new DataSet();
            }
        }
        protected override void WriteInstance(DataSet data)
        {
            lock (_readWriteLocker)
            {
                // This check and the empty-string check below only log; the file is still written
                // afterwards.
                if (data == null)
                {
                    log.Error($"WriteInstance method tries to write null data. StackTrace: {Environment.StackTrace}");
                }

                if (!Directory.Exists(ConfigFolder))
                {
                    Directory.CreateDirectory(ConfigFolder);
                }

                var settings = new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii };
                string path = Path.Combine(ConfigFolder, ConfigFilename);
                string dataStr = JsonConvert.SerializeObject(data, settings);

                if (string.IsNullOrEmpty(dataStr))
                {
                    log.Error($"WriteInstance method tries to write null or empty string. StackTrace: {Environment.StackTrace}");
                }

                File.WriteAllText(path, dataStr);
            }
        }
    }
}
