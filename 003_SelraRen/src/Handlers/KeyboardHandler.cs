/*
 * Intercepts key presses before the browser sees them, so Ctrl with plus or minus steps the page
 * zoom up or down. OnPreKeyEvent routes every pre-key event into Handle, and OnKeyEvent leaves all
 * later key events to CefSharp.
 */
namespace SelraRen.Handlers
{
    using CefSharp;
    using System.Windows.Forms;

    internal class KeyboardHandler : IKeyboardHandler
    {
        private static bool Handle(IBrowser browser, KeyType type, int windowsKeyCode, CefEventFlags modifiers)
        {
            // If the CTRL key is not pressed then this is not a keyboard shortcut we are wanting
            // to deal with, based on the logic below - exit early and allow CefSharp to process
            // the keypress
            if (type != KeyType.RawKeyDown || modifiers != CefEventFlags.ControlDown)
            {
                // Ctrl combined with Shift or Alt also returns here, because the modifiers must
                // equal ControlDown exactly.
                return false;
            }

            var key = (Keys)windowsKeyCode;

            switch (key)
            {
                case Keys.Add:
                case Keys.Subtract:
                case Keys.Oemplus:
                case Keys.OemMinus:
                    var zoomTask = browser.GetZoomLevelAsync();
                    // Wait blocks the calling thread until the current zoom level arrives, so the
                    // step below starts from the real value.
                    zoomTask.Wait();
                    var zoom = zoomTask.Result;

                    var direction = key == Keys.Add || key == Keys.Oemplus ? 1 : -1;

                    // Each press moves the zoom by one level; for example, Ctrl+Plus at level 0
                    // gives 1 and Ctrl+Minus at 0 gives -1.
                    var newZoom = zoom + direction;
                    browser.SetZoomLevel(newZoom);
                    break;
            }

            // Any other key pressed with Ctrl alone also returns true, so CefSharp treats it as
            // handled.
            return true;
        }

        public bool OnKeyEvent(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, CefSharp.KeyType type, int windowsKeyCode, int nativeKeyCode, CefSharp.CefEventFlags modifiers, bool isSystemKey)
        {
            return false;
        }

        public bool OnPreKeyEvent(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, CefSharp.KeyType type, int windowsKeyCode, int nativeKeyCode, CefSharp.CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            return Handle(browser, type, windowsKeyCode, modifiers);
        }
    }
}
