/*
 * Endings of media player main-window titles. The second lacks the leading " - ", so a title made
 * of the player's name alone also ends with it.
 */
namespace AldeLix.Constants
{
    public static class MediaPlayerConstants
    {
        public const string MainWindowTitleEnding = " - VLC media player";
        public const string MainWindowTitleEnding2 = "VLC media player";
        public const string PlayerMainWindowTitleEnding = " - PotPlayer";
    }
}
