// Plain stand-in for Spire.Presentation (a commercial slide renderer, not to be had here). It renders nothing: it
// reads a .pptx package only for its slides, in the order of their part names, and each slide's advance time; a
// slide's image is blank and its shapes (so its videos) are not read.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Spire.Presentation
{
    public class Presentation
    {
        private static readonly Regex SlidePart = new Regex(@"^ppt/slides/slide(\d+)\.xml$");
        private static readonly Regex AdvanceTime = new Regex(@"<p:transition\b[^>]*\badvTm=""(\d+)""");

        public List<ISlide> Slides { get; } = new List<ISlide>();

        public void LoadFromFile(string file)
        {
            Slides.Clear();
            using (var package = ZipFile.OpenRead(file))
            {
                foreach (var entry in package.Entries.Where(e => SlidePart.IsMatch(e.FullName))
                    .OrderBy(e => int.Parse(SlidePart.Match(e.FullName).Groups[1].Value)))
                {
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        var advance = AdvanceTime.Match(reader.ReadToEnd());
                        Slides.Add(new Slide(advance.Success ? int.Parse(advance.Groups[1].Value) : 0));
                    }
                }
            }
        }

        private class Slide : ISlide
        {
            public Slide(int advanceAfterTime)
            {
                SlideShowTransition = new SlideShowTransition { AdvanceAfterTime = advanceAfterTime };
            }

            public SlideShowTransition SlideShowTransition { get; }

            public List<IShape> Shapes { get; } = new List<IShape>();

            public Image SaveAsImage(int width, int height)
            {
                var image = new Bitmap(width, height);
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White);
                }

                return image;
            }
        }
    }

    public interface ISlide
    {
        SlideShowTransition SlideShowTransition { get; }

        List<IShape> Shapes { get; }

        Image SaveAsImage(int width, int height);
    }

    public class SlideShowTransition
    {
        // Milliseconds; 0 when the slide does not advance by itself.
        public int AdvanceAfterTime { get; set; }
    }

    public interface IShape
    {
    }

    public interface IVideo : IShape
    {
        VideoData EmbeddedVideoData { get; }

        string LinkPathLong { get; }
    }

    public class VideoData
    {
        public VideoData(string contentType, byte[] data)
        {
            ContentType = contentType;
            Data = data;
        }

        public string ContentType { get; }

        public byte[] Data { get; }

        public void SaveToFile(string fileName)
        {
            File.WriteAllBytes(fileName, Data);
        }
    }
}
