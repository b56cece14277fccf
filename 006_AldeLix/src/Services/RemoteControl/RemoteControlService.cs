using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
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
    /// Streams one screen to the Gateway's remote-control viewer and takes its pointer, clicks, scrolling and keys
    /// through Windows' input calls (which fail under Mono, where they are logged).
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

        private const uint LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010, Wheel = 0x0800, HorizontalWheel = 0x1000, KeyUp = 0x0002;
        private static bool _isHeld;

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

        /// <summary>
        /// Moves the pointer to the viewer's point; a hold keeps the left button down (a drag) until it ends.
        /// </summary>
        public static void SetCursorPosition(int x, int y, bool isHold, string monitorHandler)
        {
            MoveTo(x, y);
            if (isHold != _isHeld)
            {
                _isHeld = isHold;
                Inject(() => mouse_event(isHold ? LeftDown : LeftUp, 0, 0, 0, UIntPtr.Zero));
            }
        }

        public static void SetClickEvent(ClickType clickType, int x, int y)
        {
            MoveTo(x, y);
            var click = clickType == ClickType.Right ? RightDown | RightUp : LeftDown | LeftUp;
            Inject(() =>
            {
                for (var i = clickType == ClickType.Double ? 2 : 1; i > 0; i--)
                {
                    mouse_event(click, 0, 0, 0, UIntPtr.Zero);
                }
            });
        }

        public static void SetScrollEvent(int scroll) => Inject(() => mouse_event(Wheel, 0, 0, scroll, UIntPtr.Zero));

        public static void SetScrollEventHorizontal(int scroll) => Inject(() => mouse_event(HorizontalWheel, 0, 0, scroll, UIntPtr.Zero));

        /// <summary>
        /// Presses the key (a Windows virtual-key code), with the shortcut's modifier held around it.
        /// </summary>
        public static void SetKeyCode(int keyCode, ShortcutKey shortcutKey)
        {
            var modifier = shortcutKey == ShortcutKey.Ctrl ? Keys.ControlKey : shortcutKey == ShortcutKey.Alt ? Keys.Menu : shortcutKey == ShortcutKey.Shift ? Keys.ShiftKey : Keys.None;
            Inject(() =>
            {
                if (modifier != Keys.None) keybd_event((byte)modifier, 0, 0, UIntPtr.Zero);
                keybd_event((byte)keyCode, 0, 0, UIntPtr.Zero);
                keybd_event((byte)keyCode, 0, KeyUp, UIntPtr.Zero);
                if (modifier != Keys.None) keybd_event((byte)modifier, 0, KeyUp, UIntPtr.Zero);
            });
        }

        private static void MoveTo(int x, int y)
        {
            Cursor.Position = new Point(_bounds.X + (int)(x / _scaling), _bounds.Y + (int)(y / _scaling));
        }

        private static void Inject(Action input)
        {
            try
            {
                input();
            }
            catch (Exception e)
            {
                _logger.Error("Remote control input", e);
            }
        }
    }
}
