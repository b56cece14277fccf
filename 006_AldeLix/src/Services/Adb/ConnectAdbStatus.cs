/*
 * Reports an ADB connect outcome: newly connected, already connected, or an invalid command.
 */
namespace AldeLix.Services.Adb
{
    public enum ConnectAdbStatus
    {
        Connected,
        AlreadyConnected,
        InvalidCommand
    }
}
