/*
 * Runs IpListener.ValidateServerAvailability inside a second AppDomain whose base is an install
 * tree's service folder, after writing a Web.Config with the angularClientHost to check. The
 * static Validate runs in that domain through DoCallBack and hands its result back with SetData,
 * which the caller reads with GetData. The test expects true for an IPv4 address of an up,
 * non-loopback interface of this machine, and false for an address it does not hold.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RenmeMex.Service.ClientControl;
using Xunit;

namespace RenmeMex.Tests
{
    // The IP listener's check, run in an AppDomain based in an install tree's service folder, against the tree's
    // Web.Server\Web.Config.
    public class IpListenerTests
    {
        private static void Validate()
        {
            // Runs inside the service domain; DoCallBack returns nothing, so the result comes back
            // as domain data.
            AppDomain.CurrentDomain.SetData("valid", IpListener.ValidateServerAvailability());
        }

        private static bool Validate(ServiceInstall install, AppDomain domain, string host)
        {
            // Rewritten before each call, so one domain checks each host in turn.
            File.WriteAllText(Path.Combine(install.Root, "Web.Server", "Web.Config"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + $"<configuration><appSettings><add key=\"angularClientHost\" value=\"http://{host}:8080\" /></appSettings></configuration>");
            domain.DoCallBack(Validate);
            return (bool)domain.GetData("valid");
        }

        [Fact]
        public void ServerAddressIsUsableOnlyWhenItIsAnAddressOfThisMachine()
        {
            // First throws if no up, non-loopback interface has an IPv4 address, which fails the
            // test.
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .First(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            using (var install = new ServiceInstall("Web.Server"))
            {
                var domain = AppDomain.CreateDomain("service", null, new AppDomainSetup { ApplicationBase = install.ServiceDir });
                try
                {
                    Assert.True(Validate(install, domain, address));
                    // An address the test expects no interface of this machine to hold.
                    Assert.False(Validate(install, domain, "10.255.255.254"));
                }
                finally
                {
                    // Unloaded in finally, so a failed assertion does not leave the domain behind.
                    AppDomain.Unload(domain);
                }
            }
        }
    }
}
