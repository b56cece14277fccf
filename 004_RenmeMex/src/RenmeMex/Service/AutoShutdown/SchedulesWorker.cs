using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using RenmeMex.Service.ClientControl;
using RenmeMex.Service.Comparers;
using RenmeMex.Service.Constants;
using RenmeMex.Service.Extensions;
using RenmeMex.Service.Http;
using Zenlelin.Domain.Core.Enumerations.ScheduleEnums;

namespace RenmeMex.Service.AutoShutdown
{
    using Service = RenmeMex.Client.Service.Service;

    /// <summary>
    /// Keeps the machine schedule in Schedule.xml beside the service and acts on it: at each set minute it shuts
    /// the machine down, restarts it, restarts the client or turns the displays off or on. While RunClient is on it
    /// starts the client again when it is not running.
    /// </summary>
    public class SchedulesWorker
    {
        private const string DisplaysPowerExeName = "powershell.exe";
        /// <summary>
        /// Broadcasts WM_SYSCOMMAND SC_MONITORPOWER with the state {0}: 2 turns the displays off, -1 on.
        /// </summary>
        private const string DisplaysPowerParameter = "-NoProfile -Command \"(Add-Type -Name Display -PassThru -MemberDefinition "
            + "'[DllImport(''user32.dll'')] public static extern int SendMessage(int h, int m, int w, int l);')::SendMessage(0xFFFF, 0x0112, 0xF170, {0})\"";
        private static readonly string SchedulePath = Path.Combine(AppContext.BaseDirectory, "Schedule.xml");
        private static readonly object ScheduleLock = new object();
        private static readonly ScheduleDateTimeComparer Comparer = new ScheduleDateTimeComparer();
        private static Schedule _schedule;
        private volatile bool _running;
        private DateTime _lastMinute;

        public static bool RunClient { get; set; } = true;

        public static Schedule GetSchedules()
        {
            lock (ScheduleLock)
            {
                if (_schedule == null)
                {
                    _schedule = File.Exists(SchedulePath) ? Read() : new Schedule();
                }

                return _schedule;
            }
        }

        public static string AddSchedule(Schedule schedule)
        {
            lock (ScheduleLock)
            {
                // Serialized before the file is touched, so a schedule that cannot be written leaves the kept one.
                var stream = new MemoryStream();
                new DataContractSerializer(typeof(Schedule)).WriteObject(stream, schedule);
                File.WriteAllBytes(SchedulePath, stream.ToArray());

                _schedule = schedule;
                return StaticData.OkResponse;
            }
        }

        /// <summary>
        /// Acts from the next minute on, so a machine restarted within an action's minute does not act on it again.
        /// </summary>
        public void Start()
        {
            _running = true;
            _lastMinute = DateTime.Now;
            while (_running)
            {
                var now = DateTime.Now;
                if (Comparer.Compare(now, _lastMinute) != ServiceConstants.TwoDatesAreEqual || now.Date != _lastMinute.Date)
                {
                    _lastMinute = now;
                    try
                    {
                        RunDueActions(now);
                        if (RunClient)
                        {
                            AldeLix.Run();
                        }
                    }
                    catch (Exception ex)
                    {
                        Service.EventLogger.WriteEntry("Schedules worker: " + ex.Message, EventLogEntryType.Error);
                    }
                }

                Thread.Sleep(1000);
            }
        }

        public void Stop()
        {
            _running = false;
        }

        private static Schedule Read()
        {
            using (var stream = File.OpenRead(SchedulePath))
            {
                return (Schedule)new DataContractSerializer(typeof(Schedule)).ReadObject(stream);
            }
        }

        /// <summary>
        /// A Daily schedule uses its own times; a Weekly one the times of today's entry in MachineDailySchedules.
        /// </summary>
        private static void RunDueActions(DateTime now)
        {
            var schedule = GetSchedules();
            var times = new[]
            {
                schedule.ShutdownTimeHour, schedule.ShutdownTimeMinute, schedule.RestartTimeHour, schedule.RestartTimeMinute,
                schedule.RestartAppTimeHour, schedule.RestartAppTimeMinute, schedule.DisplaysOffTimeHour,
                schedule.DisplaysOffTimeMinute, schedule.DisplaysOnTimeHour, schedule.DisplaysOnTimeMinute
            };
            if (schedule.ScheduleType == MachineScheduleType.Weekly)
            {
                var day = schedule.MachineDailySchedules?.FirstOrDefault(d => d.DayOfWeek == now.DayOfWeek);
                times = day == null ? new int?[times.Length] : new[]
                {
                    day.ShutdownTimeHour, day.ShutdownTimeMinute, day.RestartTimeHour, day.RestartTimeMinute,
                    day.RestartAppTimeHour, day.RestartAppTimeMinute, day.DisplaysOffTimeHour, day.DisplaysOffTimeMinute,
                    day.DisplaysOnTimeHour, day.DisplaysOnTimeMinute
                };
            }

            if (IsDue(times[0], times[1], now))
            {
                ClientWebService.ShutDownExeOperation(false);
            }

            if (IsDue(times[2], times[3], now))
            {
                ClientWebService.ShutDownExeOperation(true);
            }

            if (IsDue(times[6], times[7], now) && !schedule.IsDisplaysStateOff)
            {
                SetDisplaysState(schedule, true);
            }

            if (IsDue(times[8], times[9], now) && schedule.IsDisplaysStateOff)
            {
                SetDisplaysState(schedule, false);
            }

            // Last: it throws when the client cannot be started (no client path kept, or off Windows).
            if (IsDue(times[4], times[5], now))
            {
                AldeLix.Restart();
            }
        }

        private static bool IsDue(int? hour, int? minute, DateTime now)
        {
            if (hour == null || minute == null)
            {
                return false;
            }

            var time = DateTime.Today + TimeSpan.ParseExact(TimeSpanExtension.FormatToGeneralString(hour.Value, minute.Value),
                StaticData.TimeSpanFormat, CultureInfo.InvariantCulture);
            return Comparer.Compare(now, time) == ServiceConstants.TwoDatesAreEqual;
        }

        private static void SetDisplaysState(Schedule schedule, bool off)
        {
            Process.Start(new ProcessStartInfo(DisplaysPowerExeName, string.Format(DisplaysPowerParameter, off ? 2 : -1)));
            schedule.IsDisplaysStateOff = off;
            AddSchedule(schedule);
        }
    }
}
