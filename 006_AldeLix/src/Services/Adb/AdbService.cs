/*
 * Drives the adb command-line tool to find, connect, reboot and configure remote devices, and to
 * install, start, stop and configure an app on them. It also tidies related registry entries. The
 * static constructor makes sure the adb folder exists, and downloads and extracts the tool if its
 * executable is missing, before any other member runs. Commands are built by replacing
 * placeholders in fixed command strings and run through CLIHelper, which returns either an exit
 * code or the text output. Two lock objects serialize the tool download and the writing of the
 * shared local configuration file before it is pushed.
 */
using Zenlelin.Services.Constants;
using AldeLix.Constants;
using AldeLix.Helpers;
using AldeLix.Walls.Managers;
using System;
using Ionic.Zip;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Xml;

namespace AldeLix.Services.Adb
{
    public static class AdbService
    {
        /// <summary>
        /// Guards the download in InstallAdbTool so concurrent callers do not write the same zip at
        /// once.
        /// </summary>
        private static object _lockAdbInstall;
        /// <summary>
        /// Both configuration-update methods write one local file path and then push it, so this
        /// lock keeps two calls from interleaving.
        /// </summary>
        private static object _lockAdbConfigFile;

        static AdbService()
        {
            _lockAdbInstall = new object();
            _lockAdbConfigFile = new object();

            if (!Directory.Exists(AdbConstants.AdbFileName))
            {
                Directory.CreateDirectory(AdbConstants.AdbFileName);
            }

            // Any exception from the download here surfaces as a TypeInitializationException on
            // first use of the class.
            if (!File.Exists(AdbConstants.AdbFileName + AdbConstants.AdbExeFileName))
            {
                InstallAdbTool();
            }
        }

        public static Dictionary<string, string> GetConnectedDevices()
        {
            var devicesToIpAdress = new Dictionary<string, string>();
            var output = CLIHelper.GetOutput(AdbConstants.AdbDevicesCommand);
            // Blank lines are dropped and the first remaining line is skipped as a header. Each
            // later line is split on the tab into key and state.
            var devicesRow = output.Split('\n', '\r')
                                        .Where(t => !string.IsNullOrWhiteSpace(t))
                                        .Skip(1).ToList();

            foreach (var deviceRow in devicesRow)
            {
                var rowComponents = deviceRow.Split('\t');
                // Status lines of the daemon (e.g. "* daemon started successfully") hold no tab.
                if (rowComponents.Length < 2)
                    continue;

                // Dictionary.Add throws if the same first column appears twice.
                devicesToIpAdress.Add(rowComponents[0], rowComponents[1]);
            }

            return devicesToIpAdress;
        }

        public static void InstallAdbTool()
        {
            lock (_lockAdbInstall)
            {
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("Accept: text/html, application/xhtml+xml, */*");
                    wc.Headers.Add("User-Agent: Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)");
                    try
                    {
                        // Any failure of the primary download falls back to the reserve address,
                        // and if that also fails the exception propagates.
                        wc.DownloadFile(new Uri(AdbConstants.LatestAdbToolUrl), AdbConstants.AdbFileName + "adb.zip");
                    }
                    catch
                    {
                        wc.DownloadFile(new Uri(AdbConstants.LatestAdbToolReserveUrl), AdbConstants.AdbFileName + "adb.zip");
                    }
                }
            }
            // Extraction happens outside the lock and overwrites existing files without asking.
            ExtractFilesFromZip();
        }

        private static void ExtractFilesFromZip()
        {
            using (ZipFile zip = ZipFile.Read(AdbConstants.AdbFileName + AdbConstants.AdbZipFileName))
            {
                zip.ExtractAll(AdbConstants.AdbInstallationFileName, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        public static int EnableWirelessAccess(string device)
        {
            var command = AdbConstants.AdbEnableTcpCommand.Replace(AdbTemplates.Device, device);
            return CLIHelper.ExecuteAdbCommand(command);
        }
        public static ConnectAdbStatus ConnectDevice(string ipadress)
        {
            var command = AdbConstants.AdbConnectCommand.Replace(AdbTemplates.IpAddress, ipadress);
            var result = CLIHelper.WaitGetOutput(command);
            var status = ConnectAdbStatus.InvalidCommand;

            // Checked before the Connected test, which looks only at the first
            // whitespace-separated word of the output. An already-connected reply is therefore
            // never reported as Connected, and output matching neither test stays InvalidCommand.
            if (result.Contains(AdbTemplates.AlreadyConnected))
            {
                status = ConnectAdbStatus.AlreadyConnected;
            }
            else if (result.Split()[0].Contains(AdbTemplates.Connected))
            {
                status = ConnectAdbStatus.Connected;
            }

            return status;
        }
        public static int DisconnectDevice(string ipadress)
        {
            var command = AdbConstants.AdbDisconnectCommand.Replace(AdbTemplates.IpAddress, ipadress);
            return CLIHelper.ExecuteAdbCommand(command);
        }
        public static bool ReconnectDevice(string ipadress, string deviceKey)
        {
            var connectStatus = ConnectDevice(ipadress);

            // Only an unrecognized reply triggers enabling wireless access through the device key
            // and one more connect attempt. Both AlreadyConnected and Connected count as success.
            if (connectStatus == ConnectAdbStatus.InvalidCommand)
            {
                EnableWirelessAccess(deviceKey);
                connectStatus = ConnectDevice(ipadress);
            }

            return connectStatus != ConnectAdbStatus.InvalidCommand;
        }
        public static int RebootDevice(string ipadress)
        {
            var command = AdbConstants.RebootDeviceCommand.Replace(AdbTemplates.IpAddress, ipadress);
            return CLIHelper.ExecuteAdbCommand(command, 2000);
        }
        public static int StopSpacedesk(string ipadress)
        {
            var command = AdbConstants.StopSpacedeskCommand.Replace(AdbTemplates.IpAddress, ipadress);
            return CLIHelper.ExecuteAdbCommand(command);
        }
        public static int StartSpacedesk(string ipadress)
        {
            var command = AdbConstants.StartSpacedeskCommand.Replace(AdbTemplates.IpAddress, ipadress);
            return CLIHelper.ExecuteAdbCommand(command);
        }
        public static int RestartSpacedesk(string ipadress)
        {
            var result = StopSpacedesk(ipadress);
            // A stop result of -1 skips the start and is returned as is; otherwise the start's
            // exit code is returned.
            if (result != -1)
            {
                result = StartSpacedesk(ipadress);
            }

            return result;
        }
        public static async Task<bool> UpdateSpacedesk(string ipaddress)
        {
            // Quoted so a path with spaces stays one argument.
            var apkPath = "\"" + AdbConstants.SpacedeskApkFile + "\"";
            var command = AdbConstants.InstallApkCommand.Replace(AdbTemplates.IpAddress, ipaddress).Replace(AdbTemplates.Apk, apkPath);
            var result = CLIHelper.WaitGetOutput(command);
            var counter = 0;

            // Retries up to the configured maximum more times, blocking the thread for one second
            // between attempts, until the output contains the success marker. The result reflects
            // only the last attempt.
            while (!result.Contains(AdbTemplates.Success) && counter < AdbConstants.MaxAttemptsToUpdateSpacedesk)
            {
                counter++;
                Task.Delay(1000).Wait();

                result = CLIHelper.WaitGetOutput(command);
            }

            return result.Contains(AdbTemplates.Success);
        }
        public static async Task<bool> DownloadSpacedeskFileFromServer(bool isLatest) =>
            await WallsServerInteractionManager.DownloadSpacedeskFileAsync(isLatest);
        public static string GetLocalIpAdress()
        {
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());

            // Returns the first IPv4 address of this host in resolver order, or an empty string if
            // it has none.
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            return string.Empty;
        }
        public static string GetIpFromConfig()
        {
            try
            {
                var rootPath = GetApplicationPath();
                // The application root, found by walking up from the base directory, is put into
                // the configured path template.
                var fullPath = string.Format(StringConstants.ServerConfigsFilePath, rootPath);


                if (File.Exists(fullPath))
                {
                    StreamReader reader = new StreamReader(new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read));
                    XmlDocument xml = new XmlDocument();
                    string xmlstr = reader.ReadToEnd();
                    reader.Close();
                    xml.LoadXml(xmlstr);

                    // ChildNodes[1] is the document's second top-level node, which is the root
                    // element when an XML declaration comes first.
                    foreach (XmlNode xn in xml.ChildNodes[1])
                    {
                        if (xn.Name.Equals("appSettings"))
                        {
                            foreach (XmlNode xn1 in xn.ChildNodes)
                            {
                                if (xn1 is XmlElement xe && xe.Attributes["key"].Value == "angularClientHost")
                                {
                                    return xe.Attributes["value"].Value.Replace("http://", "").Split(':')[0];
                                }
                            }
                        }
                    }
                }

                return null;
            }
            catch
            {
                // Any read or parse error yields null, the same as a missing file or key.
                return null;
            }
        }
        private static void InsertDeviceKeyIntoConfigFile(ref string configFile, Guid deviceKey)
        {
            var deviceKeyTag = AdbConstants.AdbDeviceKeyTag.Replace(AdbTemplates.DeviceKey, deviceKey.ToString());
            // The tag goes directly before the first occurrence of the map marker. If the marker
            // is absent, IndexOf returns -1 and Insert throws ArgumentOutOfRangeException.
            configFile = configFile.Insert(configFile.IndexOf(AdbTemplates.MapTag), deviceKeyTag);
        }
        public static int UpdateDefaultSpacedeskConfiguration(string ipadress, string serverIp, string configFile, Guid deviceKey)
        {
            // An empty or blank server address falls back to this machine's first IPv4 address.
            serverIp = String.IsNullOrWhiteSpace(serverIp) ? GetLocalIpAdress() : serverIp;
            configFile = configFile.Replace(AdbTemplates.FillIpHere, serverIp);

            lock (_lockAdbConfigFile)
            {
                // Guid.Empty means no key, so the configuration is written without a device-key
                // tag.
                if (deviceKey != Guid.Empty)
                {
                    InsertDeviceKeyIntoConfigFile(ref configFile, deviceKey);
                }

                File.WriteAllText(AdbConstants.AdbFileName + AdbConstants.ConfigFileName, configFile);
                var command = AdbConstants.AdbRootCommand.Replace(AdbTemplates.IpAddress, ipadress);
                // The exit code of the root command is not checked; only the push's exit code is
                // returned.
                CLIHelper.ExecuteAdbCommand(command);

                command = AdbConstants.PushSpacedeskConfigurationCommand.Replace(AdbTemplates.IpAddress, ipadress);
                return CLIHelper.ExecuteAdbCommand(command);
            }
        }
        public static int UpdateSpacedeskConfiguration(string ipadress, string configFile)
        {
            lock (_lockAdbConfigFile)
            {
                File.WriteAllText(AdbConstants.AdbFileName + AdbConstants.ConfigFileName, configFile);
                var command = AdbConstants.AdbRootCommand.Replace(AdbTemplates.IpAddress, ipadress);
                CLIHelper.ExecuteAdbCommand(command);

                command = AdbConstants.PushSpacedeskConfigurationCommand.Replace(AdbTemplates.IpAddress, ipadress);
                return CLIHelper.ExecuteAdbCommand(command);
            }
        }
        public static string GetSpacedeskConfiguration(string ipadress)
        {
            // Runs the root command first, then returns the pull command's text output.
            var command = AdbConstants.AdbRootCommand.Replace(AdbTemplates.IpAddress, ipadress);
            CLIHelper.ExecuteAdbCommand(command);

            command = AdbConstants.PullSpacedeskConfigurationCommand.Replace(AdbTemplates.IpAddress, ipadress);
            return CLIHelper.GetOutput(command);
        }
        public static string GetSpacedeskStatus(string ipadress)
        {
            var command = AdbConstants.GetSpacedeskStatus.Replace(AdbTemplates.IpAddress, ipadress);
            var result = CLIHelper.GetOutput(command);
            if (string.IsNullOrWhiteSpace(result))
            {
                return string.Empty;
            }

            var rows = result.Split('\n', '\r')
                                       .Where(t => !string.IsNullOrWhiteSpace(t));

            // Returns the text after the first '=' of the first line that holds the version
            // marker, up to any second '='. For example, a line ending "=2.1" gives "2.1", and
            // null is returned if no line matches.
            return rows.FirstOrDefault(t => t.Contains(AdbTemplates.VersionName))?.Split('=')[1];
        }
        public static bool PingDevice(string ipadress)
        {
            var result = false;
            Ping p = null;

            try
            {
                p = new Ping();
                PingReply pingReply = p.Send(ipadress);

                // Only a Success status counts, so timeouts and unreachable hosts give false. A
                // PingException also gives false, and the Ping is disposed either way.
                result = (pingReply.Status == IPStatus.Success);
            }
            catch (PingException)
            {
                return false;
            }
            finally
            {
                p?.Dispose();
            }

            return result;
        }

        public static void AdbRemoveDeviceKeysDuplicates(List<string> deviceKeys)
        {
            // The list holds the active device keys, and a null or empty list changes nothing.
            if (deviceKeys is null || !deviceKeys.Any())
                return;

            var registryKey = GetRegistryKey();

            // Opened writable so subkeys can be deleted. If the settings key does not exist,
            // subkey is null and nothing happens.
            using (var subkey = registryKey.OpenSubKey(StringConstants.AdbBaseSettingsKey, true))
            {
                // Names containing the wall prefix are left out, so wall entries are never
                // candidates for removal.
                List<string> deviceSubKeys = subkey?.GetSubKeyNames().Where(subKeyName => !subKeyName.Contains(StringConstants.WallKeyPrefix)).ToList();

                // Candidates are registry device keys that are not in the active list, and Except
                // also drops repeated names.
                var notActiveDeviceKeys = deviceSubKeys?.Except(deviceKeys);

                if (notActiveDeviceKeys != null && notActiveDeviceKeys.Count() > 0)
                {
                    // ToList runs the lazy IP lookup while subkey is still open inside the using
                    // block.
                    var activeMonitorsIPs = GetActiveMonitorsIPs(deviceKeys, subkey).ToList();
                    RemoveRedundantValuesFromRegistry(notActiveDeviceKeys.ToList(), activeMonitorsIPs, subkey);
                }
            }
        }

        private static void RemoveRedundantValuesFromRegistry(
            List<string> notActiveDeviceKeys, List<string> activeMonitorsIPs, RegistryKey settingsKey)
        {
            foreach (var notActiveDeviceKey in notActiveDeviceKeys)
            {
                ClearSpacedeskRegistry(settingsKey, notActiveDeviceKey, activeMonitorsIPs);
            }
        }

        private static void ClearSpacedeskRegistry(
            RegistryKey settingsKey, string notActiveDeviceKey, List<string> activeMonitorsIPs)
        {
            using (var monitorKey = settingsKey?.OpenSubKey(notActiveDeviceKey, true))
            {
                var monitorIP = GetIpAddressFromMonitorKey(monitorKey);

                // An inactive key is deleted only when an active monitor also holds its IP, which
                // makes it a duplicate. An inactive key with a unique IP is kept, and deletion
                // errors are ignored.
                if (monitorIP != null && activeMonitorsIPs.Contains(monitorIP))
                {
                    try
                    {
                        settingsKey?.DeleteSubKeyTree(notActiveDeviceKey);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }

        private static string GetIpAddressFromMonitorKey(RegistryKey registryKey)
        {
            return registryKey?.GetValue(StringConstants.ClientDescription)?.ToString().Split().Last().Split(':')[0];
        }

        /// <summary>
        /// Iterator that opens one key at a time as the caller enumerates, skipping null names and
        /// keys without an IP.
        /// </summary>
        private static IEnumerable<string> GetActiveMonitorsIPs(
            List<string> activeMonitorsNames, RegistryKey registryKey)
        {
            foreach (var activeMonitorName in activeMonitorsNames)
            {
                if (activeMonitorName == null)
                    continue;

                using (var monitorKey = registryKey?.OpenSubKey(activeMonitorName))
                {
                    var clientIp = GetIpAddressFromMonitorKey(monitorKey);

                    if (clientIp != null)
                        yield return clientIp;
                }
            }
        }

        /// <summary>
        /// Picks the registry view that matches the OS bitness, so a 32-bit process still reads the
        /// 64-bit HKLM instead of the redirected one.
        /// </summary>
        private static RegistryKey GetRegistryKey() =>
            Environment.Is64BitOperatingSystem
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

        private static string GetApplicationPath() =>
            GetRootDirectoryPath(AppContext.BaseDirectory);

        /// <summary>
        /// Walks up parent directories until the path ends with the fixed folder name, compared
        /// ignoring case, and returns that directory.
        /// </summary>
        private static string GetRootDirectoryPath(string path)
        {
            while (!path.EndsWith("Monitors AnyWhere", StringComparison.OrdinalIgnoreCase))
            {
                path = Directory.GetParent(path)?.FullName;
            }

            return path;
        }
    }
}
