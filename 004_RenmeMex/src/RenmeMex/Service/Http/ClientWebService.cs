/*
 * Carries out remote commands for this client machine: restarting or shutting it down, running an
 * update installer, reporting machine data, version and schedule as JSON, and storing a new
 * schedule. Schedule and run-flag requests all go through the static SchedulesWorker, so every
 * instance of this service sees the same state. Each operation catches its own exceptions and
 * returns either StaticData.OkResponse or the exception message. A caller therefore tells success
 * from failure by comparing the returned string, not by catching a fault.
 */
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Helpers;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;
using RenmeMex.Service.AutoShutdown;
using Schedule = RenmeMex.Service.AutoShutdown.Schedule;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace RenmeMex.Service.Http
{
    /// <summary>
    /// Represents a web service for managing clients.
    /// </summary>
    class ClientWebService : IClientWebService
    {
        public string Restart()
        {
            // Restart and ShutDown differ only in the flag that picks the parameter passed to the
            // same shutdown executable.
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
                // The domain is placed unquoted into the installer's argument line, so a space or
                // double quote would split it or add arguments. A null domain passes this check
                // and yields an empty ServerDomain= value.
                if (serverDomain != null && serverDomain.Any(c => char.IsWhiteSpace(c) || c == '"'))
                {
                    return "Invalid server domain.";
                }

                // Only an installer in the folder the client downloads it to is run.
                var installerFolder = Path.GetDirectoryName(DesktopConstants.UpdateClientInstallerPath) + Path.DirectorySeparatorChar;
                if (clientInstallerPath == null || !Path.GetFullPath(clientInstallerPath).StartsWith(installerFolder, System.StringComparison.OrdinalIgnoreCase))
                {
                    return "Invalid client installer path.";
                }

                var startInfo = new ProcessStartInfo(Path.GetFullPath(clientInstallerPath), $"/s InstallationType=Client ServerDomain={serverDomain} ServerPortNumber={serverPortNumber}");
                // Process.Start does not wait for the installer, so the OK response means it was
                // launched, not that the update finished.
                Process.Start(startInfo);
                return StaticData.OkResponse;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        public string GetData()
        {
            try
            {
                // JavaScriptSerializer writes the public properties of the new ClientData object.
                // An exception from building or serializing it is returned as plain text, not
                // JSON.
                var clientData = new Zenlelin.Common.ClientData();

                var json = new JavaScriptSerializer().Serialize(clientData);
                return json;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        public string OffClient()
        {
            // The flag lives on the static SchedulesWorker, so it stays shared by every caller
            // until OnClient sets it back.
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
            try {
                var data = SchedulesWorker.GetSchedules();
                // The schedule is copied field by field into ScheduleData, and the physical
                // address is read from this machine on every call.
                var value = new ScheduleData
                {
                    ScheduleType = data.ScheduleType,
                    RestartTimeHour = data.RestartTimeHour,
                    RestartTimeMinute = data.RestartTimeMinute,
                    ShutdownTimeHour = data.ShutdownTimeHour,
                    ShutdownTimeMinute = data.ShutdownTimeMinute,
                    RestartAppTimeHour = data.RestartAppTimeHour,
                    RestartAppTimeMinute = data.RestartAppTimeMinute,
                    DisplaysOffTimeHour = data.DisplaysOffTimeHour,
                    DisplaysOffTimeMinute = data.DisplaysOffTimeMinute,
                    DisplaysOnTimeHour = data.DisplaysOnTimeHour,
                    DisplaysOnTimeMinute = data.DisplaysOnTimeMinute,
                    MachineDailySchedules = data.MachineDailySchedules,
                    PhysicalAddress = Zenlelin.Common.ClientData.GetPhysicalAddress()
                };

                var json = new JavaScriptSerializer().Serialize(value);
                return json;
            }
            catch (System.Exception ex)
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
            try {
                var command = StaticData.ShutDownExeName;
                var param = restart
                    ? StaticData.RestartParameter
                    : StaticData.ShutDownParameter;
                var startInfo = new ProcessStartInfo(command, param);
                // The process is started without waiting, so OK means the command was launched. If
                // the executable cannot be started, the exception is caught and its message is
                // returned.
                Process.Start(startInfo);
                return StaticData.OkResponse;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }

        private string AddMachineSchedule(MachineSchedule machineSchedule)
        {
            try {
                // IsDisplaysStateOff is always stored as false, and the physical address always
                // comes from this machine, whatever the request held. A null machineSchedule
                // throws NullReferenceException on the first property read, which is caught and
                // its message returned.
                SchedulesWorker.AddSchedule(new Schedule
                {
                    ScheduleType = machineSchedule.ScheduleType,
                    MachineDailySchedules = machineSchedule.MachineDailySchedules,
                    RestartTimeHour = machineSchedule.RestartTimeHour,
                    RestartTimeMinute = machineSchedule.RestartTimeMinute,
                    ShutdownTimeHour = machineSchedule.ShutdownTimeHour,
                    ShutdownTimeMinute = machineSchedule.ShutdownTimeMinute,
                    RestartAppTimeHour = machineSchedule.RestartAppTimeHour,
                    RestartAppTimeMinute = machineSchedule.RestartAppTimeMinute,
                    DisplaysOffTimeHour = machineSchedule.DisplaysOffTimeHour,
                    DisplaysOffTimeMinute = machineSchedule.DisplaysOffTimeMinute,
                    DisplaysOnTimeHour = machineSchedule.DisplaysOnTimeHour,
                    DisplaysOnTimeMinute = machineSchedule.DisplaysOnTimeMinute,
                    IsDisplaysStateOff = false,
                    PhysicalAddress = Zenlelin.Common.ClientData.GetPhysicalAddress()
                });
                return StaticData.OkResponse;
            }
            catch (System.Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
