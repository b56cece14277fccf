// Stand-in for the MediaToolkit package (not served here): runs ffmpeg as a process to read a file's duration and
// frame size, take a thumbnail and convert. The package brings its own ffmpeg when there is none at the given path;
// here the ffmpeg on PATH (Debian's) stands for that copy, and without one the process fails to start.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MediaToolkit.Model;
using MediaToolkit.Options;

namespace MediaToolkit
{
    public class Engine : IDisposable
    {
        private static readonly Regex DurationPattern = new Regex(@"Duration: (\d+:\d{2}:\d{2}(\.\d+)?)");
        private static readonly Regex FrameSizePattern = new Regex(@"Stream #.*Video: .*?\b(\d{2,5}x\d{2,5})\b");

        private readonly string _ffmpegPath;

        public Engine(string ffMpegPath)
        {
            _ffmpegPath = File.Exists(ffMpegPath) ? ffMpegPath : "ffmpeg";
        }

        public void GetMetadata(MediaFile inputFile)
        {
            var output = Run(false, "-i", Existing(inputFile));
            var duration = DurationPattern.Match(output);
            if (!duration.Success)
            {
                return;
            }

            var frameSize = FrameSizePattern.Match(output);
            inputFile.Metadata = new Metadata
            {
                Duration = TimeSpan.Parse(duration.Groups[1].Value, CultureInfo.InvariantCulture),
                VideoData = frameSize.Success ? new Metadata.Video { FrameSize = frameSize.Groups[1].Value } : null
            };
        }

        public void GetThumbnail(MediaFile inputFile, MediaFile outputFile, ConversionOptions options)
        {
            Run(true, "-ss", Seconds(options?.Seek ?? TimeSpan.Zero), "-i", Existing(inputFile), "-vframes", "1", "-y", NativePath(outputFile));
        }

        public void Convert(MediaFile inputFile, MediaFile outputFile, ConversionOptions options)
        {
            var limit = options?.MaxVideoDuration;
            var arguments = new[] { "-i", Existing(inputFile) }
                .Concat(limit.HasValue ? new[] { "-t", Seconds(limit.Value) } : new string[0])
                .Concat(new[] { "-y", NativePath(outputFile) });
            Run(true, arguments.ToArray());
        }

        public void Dispose()
        {
        }

        private static string Existing(MediaFile file)
        {
            return File.Exists(file.Filename) ? NativePath(file) : throw new FileNotFoundException("Input file not found", file.Filename);
        }

        // The callers join paths with backslashes (Mono maps them with MONO_IOMAP); ffmpeg is given the native form.
        private static string NativePath(MediaFile file)
        {
            return Path.DirectorySeparatorChar == '/' ? file.Filename.Replace('\\', '/') : file.Filename;
        }

        private static string Seconds(TimeSpan time)
        {
            return time.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // ffmpeg writes what it reports to stderr; with checkExit a failed run throws with that report.
        private string Run(bool checkExit, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(_ffmpegPath, "-nostdin -hide_banner " + string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                var standardOutput = process.StandardOutput.ReadToEndAsync();
                var report = process.StandardError.ReadToEnd();
                standardOutput.Wait();
                process.WaitForExit();
                if (checkExit && process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"ffmpeg exited with code {process.ExitCode}: {report}");
                }

                return report;
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
