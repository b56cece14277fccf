using RenmeMex.Service.AutoShutdown;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Helpers;

namespace RenmeMex.Service.Http
{
    internal class ClientWebService : IClientWebService
    {
        public string Restart()
        {
            return ShutDownExeOperation(true);
        }

        public string ShutDown()
        {
            return ShutDownExeOperation(false);
        }

        public string SetMachineSchedule(MachineSchedule machineSchedule)
        {
            return AddMachineSchedule(machineSchedule);
        }

        public string UpdateClient(string clientInstallerPath, string serverDomain, int serverPortNumber)
        {
            try
            {
                if (serverDomain != null && serverDomain.Any(ch => char.IsWhiteSpace(ch) || ch == '"'))
                {
                    return "Invalid server domain.";
                }

                Process.Start(new ProcessStartInfo($"\"{clientInstallerPath}\"", string.Format("/s InstallationType=Client ServerDomain={0} ServerPortNumber={1}", serverDomain, serverPortNumber)));
                return StaticData.OkResponse;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string GetData()
        {
            try
            {
                var clientData = new ClientData();

                return new JavaScriptSerializer().Serialize(clientData);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string OffClient()
        {
            SchedulesWorker.RunClient = false;
            return StaticData.OkResponse;
        }

        public string OnClient()
        {
            SchedulesWorker.RunClient = true;
            return StaticData.OkResponse;
        }

        public string GetSchedule()
        {
            try
            {
                var schedule = SchedulesWorker.GetSchedules();

                var responseData = new
                {
                    Shutdown = schedule.Shutdown.ToString(StaticData.DateTimeFormat),
                    Restart = schedule.Restart.ToString(StaticData.DateTimeFormat),
                    schedule.EnableShutdown,
                    schedule.EnableRestart,
                    DisplaysOff = schedule.DisplaysOff.ToString(StaticData.DateTimeFormat),
                    DisplaysOn = schedule.DisplaysOn.ToString(StaticData.DateTimeFormat),
                    schedule.EnableDisplaysOnAndOff,
                    PhysicalAddress = ClientData.GetPhysicalAddress()
                };

                return new JavaScriptSerializer().Serialize(responseData);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string GetClientVersion()
        {
            return RegistryHelper.GetClientVersion();
        }

        public static string ShutDownExeOperation(bool restart)
        {
            try
            {
                var exe = StaticData.ShutDownExeName;
                var directory = restart ? StaticData.RestartParameter : StaticData.ShutDownParameter;
                Process.Start(new ProcessStartInfo(exe, directory));
                return StaticData.OkResponse;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private string AddMachineSchedule(MachineSchedule machineSchedule)
        {
            try
            {
                var schedule = SchedulesWorker.GetSchedules();

                var timeSpan = new TimeSpan(machineSchedule.HourShutDown, machineSchedule.MinutesShutDown, 0);

                if (machineSchedule.EnableShutdown && !machineSchedule.EnableRestart)
                {
                    schedule.Shutdown = DateTime.ParseExact(timeSpan.ToString(StaticData.TimeSpanFormat),
                        StaticData.DateTimeFormat, null, DateTimeStyles.None);
                    schedule.EnableShutdown = true;
                    schedule.EnableRestart = false;
                }

                if (machineSchedule.EnableRestart && !machineSchedule.EnableShutdown)
                {
                    schedule.Restart = DateTime.ParseExact(timeSpan.ToString(StaticData.TimeSpanFormat),
                        StaticData.DateTimeFormat, null, DateTimeStyles.None);
                    schedule.EnableRestart = true;
                    schedule.EnableShutdown = false;
                }

                if (!machineSchedule.EnableShutdown && !machineSchedule.EnableRestart)
                {
                    schedule.EnableRestart = false;
                    schedule.EnableShutdown = false;
                }


                var timeSpanDisplays =
                    new TimeSpan(machineSchedule.HourDisplaysOff, machineSchedule.MinutesDisplaysOff, 0);
                var timeSpanDisplaysOn = new TimeSpan(machineSchedule.HourDisplaysOn, machineSchedule.MinutesDisplaysOn, 0);

                schedule.DisplaysOff = DateTime.ParseExact(timeSpanDisplays.ToString(StaticData.TimeSpanFormat),
                    StaticData.DateTimeFormat, null, DateTimeStyles.None);
                schedule.DisplaysOn = DateTime.ParseExact(timeSpanDisplaysOn.ToString(StaticData.TimeSpanFormat),
                    StaticData.DateTimeFormat, null, DateTimeStyles.None);
                schedule.EnableDisplaysOnAndOff = machineSchedule.EnableDisplaysOnAndOff;
                schedule.IsDisplaysStateOff = false;
                return SchedulesWorker.AddSchedule(schedule);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    internal class ClientData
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
            var aldeLix = Process.GetProcesses()
                .FirstOrDefault(h => h.ProcessName == StaticData.AldeLixProcessName);

            if (aldeLix == null)
            {
                return string.Empty;
            }

            return (DateTime.UtcNow - aldeLix.StartTime.ToUniversalTime()).ToString();
        }

        public static string GetPhysicalAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString()).FirstOrDefault();
        }

        private string GetCurrentTimeZone()
        {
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
            return name + "Version: " + Registry.GetValue(StaticData.RegistryKey, "ReleaseId", string.Empty) + "OS Build" + Registry.GetValue(StaticData.RegistryKey, DesktopConstants.CurrentBuildNumber, string.Empty) + "." + Registry.GetValue(StaticData.RegistryKey, "UBR", string.Empty);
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
                    socket.Connect(StaticData.SocketHost, StaticData.SocketPort);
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

            cpuCounter.NextValue();
            System.Threading.Thread.Sleep(DesktopConstants.Milliseconds1000);
            return cpuCounter.NextValue().ToString();
        }
    }
}
