using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AldeLix.DraroLio.ScreenManager;
using AldeLix.Walls.Helpers;
using log4net;
using Microsoft.AspNet.SignalR.Client;
using Zenlelin.Common.Domain.Models.RemoteDesktopModels;

namespace AldeLix.Services.RemoteControl
{
    /// <summary>
    /// Streams one screen to the Gateway's remote-control viewer and takes its pointer. Clicks, scrolling and
    /// keys need Windows input injection: here they are only logged.
    /// </summary>
    public static class RemoteControlService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static System.Threading.Timer _streamTimer;
        private static Rectangle _bounds;
        private static float _scaling = 1;

        public static IHubProxy Proxy { get; set; }

        public static void ConnectToRemoteDesktop(string monitorHandler, int showAreaHeight, int showAreaWidth, bool isConnect)
        {
            _streamTimer?.Dispose();
            _streamTimer = null;
            var physicalAddress = PhysicalAddressHelper.GetLocalPhysicalAddress();
            var screen = ScreenManager.ScreenInfoList?.FirstOrDefault(s => s.ScreenID == monitorHandler);
            if (!isConnect || screen == null)
            {
                Proxy?.Invoke("RemoteControlSessionDisconnect", monitorHandler, physicalAddress);
                return;
            }
            _bounds = screen.ScreenBounds;
            _scaling = Math.Min((float)showAreaWidth / _bounds.Width, (float)showAreaHeight / _bounds.Height);
            Proxy?.Invoke("SendRemoteControlScaling", _scaling, physicalAddress);
            _streamTimer = new System.Threading.Timer(_ => SendFrame(physicalAddress), null, 0, 500);
        }

        private static void SendFrame(string physicalAddress)
        {
            try
            {
                using (var frame = new Bitmap(_bounds.Width, _bounds.Height))
                using (var scaled = new Bitmap(frame, Math.Max(1, (int)(_bounds.Width * _scaling)), Math.Max(1, (int)(_bounds.Height * _scaling))))
                using (var stream = new MemoryStream())
                {
                    using (var graphics = Graphics.FromImage(frame))
                    {
                        graphics.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size);
                    }
                    scaled.Save(stream, ImageFormat.Jpeg);
                    Proxy?.Invoke("RemoteControlStreaming", Convert.ToBase64String(stream.ToArray()), physicalAddress);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Remote control frame", e);
            }
        }

        public static void SetCursorPosition(int x, int y, bool isHold, string monitorHandler)
        {
            Cursor.Position = new Point(_bounds.X + (int)(x / _scaling), _bounds.Y + (int)(y / _scaling));
        }

        public static void SetClickEvent(ClickType clickType, int x, int y) => _logger.Info($"Remote click {clickType} at {x},{y}");

        public static void SetScrollEvent(int scroll) => _logger.Info($"Remote scroll {scroll}");

        public static void SetScrollEventHorizontal(int scroll) => _logger.Info($"Remote horizontal scroll {scroll}");

        public static void SetKeyCode(int keyCode, ShortcutKey shortcutKey) => _logger.Info($"Remote key {keyCode} {shortcutKey}");
    }
}
