// Stand-in for the MediaToolkit package (not served here): a media file and what ffmpeg reports about it.
using System;

namespace MediaToolkit.Model
{
    public class MediaFile
    {
        public string Filename { get; set; }

        public Metadata Metadata { get; internal set; }
    }

    public class Metadata
    {
        public TimeSpan Duration { get; internal set; }

        public Video VideoData { get; internal set; }

        public class Video
        {
            public string FrameSize { get; internal set; }
        }
    }
}
