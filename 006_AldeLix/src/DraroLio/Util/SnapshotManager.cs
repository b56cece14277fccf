using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using AldeLix.DraroLio.Info_classes;
using AldeLix.Services.Singletones;
using AldeLix.Walls.Helpers;
using log4net;
using Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    /// Sends one screen's image to the Gateway at the screen's own refresh rate, apart from the machine's
    /// snapshots (which leave that screen's image out meanwhile). Disposing it stops it and gives the image back
    /// to the machine's snapshots.
    /// </summary>
    public class SnapshotManager : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly ScreenInfo _screen;
        private readonly Timer _timer;

        public SnapshotManager(ScreenInfo screen)
        {
            _screen = screen;
            _timer = new Timer(_ => SendImage(), null, 0, screen.RefreshRateInMiliSeconds);
        }

        private async void SendImage()
        {
            try
            {
                var bounds = _screen.ScaledBounds;
                using (var bmp = new Bitmap(bounds.Width, bounds.Height))
                using (var ms = new MemoryStream())
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
                    }
                    using (var scaledBmp = new Bitmap(bmp, new Size(_screen.ImageResolutionWidth, _screen.ImageResolutionHeight)))
                    {
                        scaledBmp.Save(ms, ImageFormat.Jpeg);
                    }
                    await ServerInteractionProvider.SendImageAsync(new ClientScreenImage
                    {
                        Image = Convert.ToBase64String(ms.ToArray()),
                        MachinePhysicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress(),
                        ScreenId = _screen.ScreenID,
                        ScreenIndex = _screen.WindowsScreenIndex,
                        ScreenName = _screen.Name
                    });
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Screen {_screen.ScreenID} image", e);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
            _screen.ShowImageInSnapshot = true;
            if (_screen.SnapshotManager == this)
            {
                _screen.SnapshotManager = null;
            }
        }
    }
}
