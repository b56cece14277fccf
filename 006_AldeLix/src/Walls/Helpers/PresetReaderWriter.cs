/*
 * Stores the last applied preset as JSON through JSONActions under the name last-preset.json, with
 * static helpers to test for it, read, write and delete it.
 */
using Zenlelin.Common.Domain.Models.WallsModels;
using Zenlelin.Domain.Core;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// The last applied preset, kept in the client's data folder.
    /// </summary>
    public static class PresetReaderWriter
    {
        private class LastPresetFile : JSONActions<Preset>
        {
            protected override string ConfigFilename => "last-preset.json";

            public Preset Read() => ReadInstance();

            public void Write(Preset preset) => WriteInstance(preset);
        }

        /// <summary>
        /// A single shared instance serves every caller, and nothing here takes a lock.
        /// </summary>
        private static readonly LastPresetFile _file = new LastPresetFile();

        public static bool LastPresetFileExists() => _file.FileExist();

        public static Preset ReadLastPreset() => _file.Read();

        public static void WriteLastPreset(Preset preset) => _file.Write(preset);

        public static void DeleteLastPreset()
        {
            // Checked first, so deleting when no preset was ever written does nothing.
            if (_file.FileExist())
            {
                _file.DeleteFile();
            }
        }
    }
}
