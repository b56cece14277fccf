using System.Linq;
using System.Net.NetworkInformation;

namespace AldeLix.Walls.Helpers
{
    public static class PhysicalAddressHelper
    {
        /// <summary>
        /// The physical (MAC) address of the first network interface that is up, loopback aside, as 12 hex digits.
        /// </summary>
        public static string GetLocalPhysicalAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault(address => address.Length == 12);
        }
    }
}
