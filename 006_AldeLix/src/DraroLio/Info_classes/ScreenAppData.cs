using System.Collections.Generic;

namespace AldeLix.DraroLio.Info_classes
{
    /// <summary>
    /// A screen with the applications it runs.
    /// </summary>
    public class ScreenAppData
    {
        public ScreenAppData(ScreenInfo screenInfo)
        {
            ScreenInfo = screenInfo;
        }

        public ScreenInfo ScreenInfo { get; }

        public List<ApplicationInfo> ApplicationsData = new List<ApplicationInfo>();
    }
}
