using Newtonsoft.Json;
using System;
using System.IO;

namespace Zenlelin.Domain.Core
{
    /// <summary>
    /// Keeps one object of the desktop client in a JSON file of its data folder.
    /// </summary>
    public abstract class JSONActions<T> where T : class
    {
        protected abstract string ConfigFilename { get; }

        /// <summary>
        /// The client's data folder, beside its playlist-data folder.
        /// </summary>
        protected virtual string ConfigFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "zenlelin-client");

        protected virtual T ReadInstance()
        {
            var path = Path.Combine(ConfigFolder, ConfigFilename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }

        protected virtual void WriteInstance(T instance)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, ConfigFilename), JsonConvert.SerializeObject(instance));
        }

        public void DeleteFile()
        {
            File.Delete(Path.Combine(ConfigFolder, ConfigFilename));
        }

        public bool FileExist()
        {
            return File.Exists(Path.Combine(ConfigFolder, ConfigFilename));
        }
    }
}
