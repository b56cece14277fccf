// Plain stand-in for CefSharp's enums (the Chromium engine's binding, not to be had here): the members the player uses
// and those the stand-in browser reports. Error codes are Chromium's net error numbers.
namespace CefSharp
{
    using System;

    public enum CefState
    {
        Default,
        Enabled
    }

    public enum KeyType
    {
        RawKeyDown
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
        ShiftDown = 1 << 1,
        ControlDown = 1 << 2,
        AltDown = 1 << 3
    }
}

namespace CefSharp.Enums
{
    public enum CefErrorCode
    {
        None = 0,
        FileNotFound = -6,
        ConnectionFailed = -104,
        CertCommonNameInvalid = -200,
        CertAuthorityInvalid = -202,
        CertInvalid = -207,
        InvalidUrl = -300
    }
}
