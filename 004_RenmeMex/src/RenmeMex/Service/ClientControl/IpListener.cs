/*
 * Runs a watchdog loop that every 40 seconds checks the server address configured in the web
 * server's Web.Config. When the check fails, it launches IPChanger.exe in a user session and polls
 * every 20 seconds until no process of that name is left. Paths come from the installation root,
 * found by walking up from the service's base directory. Start blocks the calling thread, each
 * pass re-reads IpChangerDisabled from server settings, and Stop aborts the thread it is given.
 * Exceptions in a pass are appended to IPChangerLog.txt and the loop goes on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using RenmeMex.Service.Helpers;
using Zenlelin.Services.Singletones;

namespace RenmeMex.Service.ClientControl
{
    public static class IpListener
    {
        /// <summary>
        /// Recomputed on each access by walking the directory tree.
        /// </summary>
        private static string ApplicationPath => GetRootDirectoryPath(AppContext.BaseDirectory);
        private static bool enabled = true;
        public static void Start()
        {
            var startIpChangerCommand = ApplicationPath + @"\Common\IPChanger.exe";
            // Stop cleared it; a start after a stop runs the loop again.
            enabled = true;
            while (enabled)
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromSeconds(40));
                    if (!ValidateServerAvailability())
                    {
                        // An IPChanger that is already running is waited on rather than started
                        // again.
                        var ipChangerIsStarted = Process.GetProcessesByName("IPChanger").Any();
                        if (!ipChangerIsStarted)
                        {
                            RunProcessHelper.ExecuteAppAsLoggedOnUser(startIpChangerCommand, string.Empty);
                            // Assumes the launch worked; if no IPChanger appears, the first poll
                            // after 20 seconds ends the wait.
                            ipChangerIsStarted = true;
                        }
                        while (ipChangerIsStarted)
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(20));
                            ipChangerIsStarted = Process.GetProcessesByName("IPChanger").Any();
                        }
                    }
                }
                catch (Exception ex)
                {
                    File.AppendAllText(
                        ApplicationPath + $@"\IPChangerLog.txt",
                        "Start method exception - " + ex.Message + "\n");
                }
                finally
                {
                    // Runs after every pass, even after an exception, so turning on
                    // IpChangerDisabled ends the loop within one pass.
                    enabled = !ServerSettingsService.Instance.Config.IpChangerDisabled;
                }
            }
        }
        public static void Stop(Thread currentThread)
        {
            currentThread.Abort();
            enabled = false;
        }

        public static bool ValidateServerAvailability()
        {
            var serverIp = GetIpFromConfig();
            if (!string.IsNullOrEmpty(serverIp))
            {
                try
                {
                    if (serverIp == "127.0.0.1")
                    {
                        return !IsInternetConnection();
                    }
                    else if (!IsIPv4AdrressActive(serverIp))
                    { //invalid server IP address
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                catch { return false; }
            }
            else
            {
                return false;
            }
        }

        public static bool IsIPv4AdrressActive(string ipAddress)
        {
            var isActive = false;
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var iface in networkInterfaces)
            {
                if (iface.OperationalStatus == OperationalStatus.Up)
                {
                    if (iface.NetworkInterfaceType != NetworkInterfaceType.Loopback && iface.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        var ipproperties = iface.GetIPProperties();
                        var ipAddresses = ipproperties.UnicastAddresses;
                        foreach (var ip in ipAddresses)
                        {
                            if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                if (ip.IsDnsEligible)
                                {
                                    if (ip.Address.ToString() == ipAddress)
                                    {
                                        isActive = true;
                                        // Leaves only the inner loop; the outer loop keeps
                                        // scanning, but isActive stays true.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return isActive;
        }

        private static string GetIpFromConfig()
        {
            var serverIp = string.Empty;
            try
            {
                var webConfigPath = ApplicationPath + @"\Web.Server\Web.Config";
                if (File.Exists(webConfigPath))
                {
                    var sr = new StreamReader(new FileStream(webConfigPath, FileMode.Open, FileAccess.Read, FileShare.Read));
                    var xmlDocument = new System.Xml.XmlDocument();
                    var text = sr.ReadToEnd();
                    sr.Close();
                    xmlDocument.LoadXml(text);
                    // Scans the second top-level node, which in a usual config file is the root
                    // element after the XML declaration; any other shape that throws is caught and
                    // yields the empty string.
                    foreach (System.Xml.XmlNode node in xmlDocument.ChildNodes[1])
                    {
                        if (node.Name.Equals("appSettings"))
                        {
                            foreach (var item in node.ChildNodes)
                            {
                                var element = item as System.Xml.XmlElement;
                                if (element != null && element.Attributes["key"]?.Value == "angularClientHost")
                                {
                                    return element.Attributes["value"].Value.Replace("http://", "").Split(':')[0];
                                }
                            }
                        }
                    }
                }
                return serverIp;
            }
            catch
            {
                return serverIp;
            }
        }

        /// <summary>
        /// Sends a HEAD request to each site in turn with a 3-second timeout and returns true at
        /// the first 200 OK. Errors and other statuses move on to the next site, so an offline
        /// machine waits out every timeout.
        /// </summary>
        private static bool IsInternetConnection()
        {
            try
            {
                string[] sites = { "https://google.com", "https://microsoft.com", "https://vendor-site.example", "https://cloudflare.com", "https://bing.com" };
                foreach (var site in sites)
                {
                    var request = (HttpWebRequest)WebRequest.Create(site);
                    request.Method = "HEAD";
                    request.Timeout = 3000;
                    try
                    {
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                return true;
                            }
                        }
                    }
                    catch
                    {
                        ;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Climbs parent directories until the path ends with "Monitors AnyWhere", ignoring case.
        /// For example, ...\Monitors AnyWhere\Service\ first loses its trailing separator, then
        /// becomes ...\Monitors AnyWhere.
        /// </summary>
        private static string GetRootDirectoryPath(string path)
        {
            while (!path.EndsWith(@"Monitors AnyWhere", StringComparison.OrdinalIgnoreCase))
            {
                path = Directory.GetParent(path)?.FullName;
            }
            return path;
        }
    }
}
