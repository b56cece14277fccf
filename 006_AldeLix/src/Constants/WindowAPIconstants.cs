/*
 * SetWindowPos flags and ShowWindow commands for Win32 calls; 0x0050 is 0x0040 with the 0x0010 bit
 * also set.
 */
namespace AldeLix.Constants
{
    public static class WindowAPIconstants
    {
        public const int SetWindowPosShowWindow = 0x0040;
        public const int SetWindowPosShowWindowNoActivate = 0x0050;
        public const int ShowWindowMaximized = 3;
        public const int ShowWindowPresentationMode = 9;
    }
}
