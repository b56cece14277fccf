/*
 * Collects a one-time snapshot of the local machine as display strings, drawn from WMI, the
 * registry, performance counters, DNS, a socket and the process list. The constructor calls each
 * getter once and stores its result in a readonly field, so fresh values need a new instance.
 * Construction takes at least a second because of the CPU sample. The getters share no state. Only
 * GetBuildNumber and GetIpAddress catch exceptions, so a failure in any other getter escapes the
 * constructor.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Helpers;

namespace Zenlelin.Common
{
    public class ClientData
    {
        public ClientData()
        {
            ClientUpTime = GetClientUpTime();
            CurrentTimeZone = GetCurrentTimeZone();
            VideoControllerInfo = GetVideoControllerInfo();
            DrivesAvailableFreeSpace = GetDrivesAvailableFreeSpace();
            OsName = GetOsName();
            BuildNumber = GetBuildNumber();
            HostName = GetHostName();
            AvailableRaw = GetAvailableRaw();
            IpAddress = GetIpAddress();
            PhysicalAddress = GetPhysicalAddress();
            CpuUsage = GetCpuUsage();
        }

        public readonly string AvailableRaw;
        public readonly string BuildNumber;
        public readonly string ClientUpTime;
        public readonly string CpuUsage;
        public readonly string CurrentTimeZone;
        public readonly string DrivesAvailableFreeSpace;
        public readonly string HostName;
        public readonly string IpAddress;

        public readonly string PhysicalAddress;

        public readonly string OsName;

        public readonly string VideoControllerInfo;

        private string GetClientUpTime()
        {
            // ProcessName carries no ".exe" suffix. If several processes share the name, the first
            // one enumerated is used.
            var aldeLix = Process.GetProcesses()
                .FirstOrDefault(h => h.ProcessName == DesktopConstants.DesktopClientName);

            if (aldeLix == null)
            {
                return string.Empty;
            }

            // Both operands are in UTC. TimeSpan text has the form d.hh:mm:ss.fffffff, so 1 day 2
            // h 3 min 4.5 s gives "1.02:03:04.5000000".
            return (DateTime.UtcNow - aldeLix.StartTime.ToUniversalTime()).ToString();
        }

        public static string GetPhysicalAddress()
        {
            // Takes the first interface that is up, in enumeration order. PhysicalAddress text is
            // bare hex digits, and the result is null when no interface is up.
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
        }

        private string GetCurrentTimeZone()
        {
            // Dropping cached zone data makes DateTime.Now follow a zone change made while the
            // process runs. The value is the local date and time in the current culture's format.
            TimeZoneInfo.ClearCachedData();

            return DateTime.Now.ToString();
        }

        private string GetVideoControllerInfo()
        {
            var mos = new ManagementObjectSearcher(DesktopConstants.GetVideoControllerQuery);
            var videoControllerInfo = string.Empty;
            foreach (var mo in mos.Get())
            {
                videoControllerInfo += "Name  -  " + mo["Name"]?.ToString() + "\n";
                videoControllerInfo += "DriverVersion  -  " + mo["DriverVersion"]?.ToString() + "\n";
            }

            return videoControllerInfo;
        }

        private string GetDrivesAvailableFreeSpace()
        {
            var drivesInfo = DriveInfo.GetDrives();
            var drivesAvailableFreeSpace = string.Empty;

            foreach (var t in drivesInfo)
            {
                drivesAvailableFreeSpace += t.Name;
                if (t.IsReady)
                {
                    // Integer division truncates, so 5,000,000,000 free bytes / 1,048,576 gives
                    // 4768 Mb. A drive that is not ready adds only its name with no newline, so
                    // the next drive's name follows on the same line.
                    drivesAvailableFreeSpace += t.AvailableFreeSpace / DesktopConstants.OneMegabyteInBytes + " Mb\n";
                }
            }

            return drivesAvailableFreeSpace;
        }

        private string GetBuildNumber()
        {
            try
            {
                return RegistryHelper.GetClientVersion();
            }
            catch
            {
                return string.Empty;
            }
        }

        private string GetOsName()
        {
            var name = new ManagementObjectSearcher(DesktopConstants.GetOsNameQuery).Get().Cast<ManagementObject>()
                .Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();

            if (name == null)
            {
                return "Unknown";
            }
            // Registry.GetValue returns the empty-string default when a value is missing. The
            // pieces join with no spaces, so caption C, release R, build B and revision U give
            // "CVersion: ROS BuildB.U".
            return name + "Version: " + Microsoft.Win32.Registry.GetValue(DesktopConstants.CurrentVersionRegistryKey, "ReleaseId", string.Empty) + "OS Build" + Microsoft.Win32.Registry.GetValue(DesktopConstants.CurrentVersionRegistryKey, DesktopConstants.CurrentBuildNumber, string.Empty) + "." + Microsoft.Win32.Registry.GetValue(DesktopConstants.CurrentVersionRegistryKey, "UBR", string.Empty);
        }

        private string GetHostName()
        {
            return Dns.GetHostName();
        }

        private string GetAvailableRaw()
        {
            var availableRaw  = new PerformanceCounter(DesktopConstants.CategoryNameRaw, DesktopConstants.CounterNameRaw);
            return availableRaw.NextValue() + "MB";
        }

        private string GetIpAddress()
        {
            string ipAddress;
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                try
                {
                    // Connecting a UDP socket sends nothing but binds it to the local address of
                    // the outgoing route. Any failure, such as having no network, yields the fixed
                    // loopback text.
                    socket.Connect(DesktopConstants.DefaultSocketHost, DesktopConstants.DefaultSocketPort);
                    ipAddress = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                }
                catch
                {
                    return DesktopConstants.DefaultIpAddress;
                }
            }

            return ipAddress;
        }

        private string GetCpuUsage()
        {
            var cpuCounter = new PerformanceCounter
            {
                CategoryName = DesktopConstants.CategoryNameCpu,
                CounterName = DesktopConstants.CounterNameCpu,
                InstanceName = DesktopConstants.InstanceNameCpu
            };

            // % Processor Time is a rate counter. The first NextValue returns 0, and only the
            // second one, taken a second later, gives the average load over that interval.
            cpuCounter.NextValue();
            System.Threading.Thread.Sleep(DesktopConstants.Milliseconds1000);
            return cpuCounter.NextValue().ToString();
        }
    }
}
