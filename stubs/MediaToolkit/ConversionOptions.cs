// Stand-in for the MediaToolkit package (not served here): where a thumbnail is taken and how long a conversion runs.
using System;

namespace MediaToolkit.Options
{
    public class ConversionOptions
    {
        public TimeSpan? Seek { get; set; }

        public TimeSpan? MaxVideoDuration { get; set; }
    }
}
