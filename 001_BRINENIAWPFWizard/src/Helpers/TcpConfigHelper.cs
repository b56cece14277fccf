/*
 * Lists the IPv4 addresses of network interfaces that are up and not loopback, keeping only
 * DNS-eligible unicast addresses. If none qualify it returns the loopback address alone, so
 * callers always get at least one entry.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BRINENIA.WPFWizard.Helpers
{
    /// <summary>
    /// The machine's IPv4 addresses (the same lookup as the client's SetupService).
    /// </summary>
    public static class TcpConfigHelper
    {
        public static List<string> GetLocalIPv4Addresses()
        {
            List<string> ipAddrList = new List<string>();
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback || item.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                foreach (var ip in item.GetIPProperties().UnicastAddresses)
                {
                    // IsDnsEligible drops addresses that aren't registered in DNS, such as
                    // automatic 169.254 link-local ones.
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.IsDnsEligible)
                    {
                        ipAddrList.Add(ip.Address.ToString());
                    }
                }
            }
            if (ipAddrList.Count == 0)
            {
                // Fallback example: on a machine with only a loopback interface, or with every
                // interface down, the result is just 127.0.0.1.
                ipAddrList.Add("127.0.0.1");
            }

            return ipAddrList;
        }
    }
}
