using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AldeLix.DraroLio.Content_manager;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.Util;
using AldeLix.DraroLio.Util.Enums;
using AldeLix.Services.UIworkers;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Domain.Core.Enumerations;
using Xunit;

namespace AldeLix.Tests
{
    /// <summary>
    /// A screen's content starts that meet a worker thread still running: the hub runs its messages one after another,
    /// so a start that never returns holds every later command.
    /// </summary>
    public class ContentManagerTests
    {
        private static readonly FieldInfo Worker = typeof(ContentManager).GetField("threadRef", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The tray icon and its menu, on a thread with a message loop, as Program runs them.
        /// </summary>
        private static readonly Lazy<NotifyIcon> Tray = new Lazy<NotifyIcon>(() => TrayThread.Invoke(() =>
            (NotifyIcon)typeof(TrayIconService).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TrayIconService.Instance)));

        [Fact]
        public async Task PlaylistStartReturnsWhenItsWorkerEndsBeforeItPicksAnApp()
        {
            var manager = new ContentManager(new ScreenInfo { AutomaticMode = true });

            var start = Task.Run(() => manager.Start(new List<ApplicationInfo>(), StartContentOption.Playlist, ScreenContentMode.Playlist));
            for (var i = 0; i < 100 && !((Worker.GetValue(manager) as Thread)?.IsAlive ?? false); i++) await Task.Delay(50);
            manager.Stop();

            Assert.Same(start, await Task.WhenAny(start, Task.Delay(10000)));
        }

        /// <summary>
        /// The worker that Stop gave up on (under Mono its abort can miss it) fails to start its app after a newer
        /// run's worker took its place, as Stop and the next Start leave it.
        /// </summary>
        [Fact]
        public async Task StaleWorkersErrorLeavesTheNewerRunPlaying()
        {
            var manager = new ContentManager(new ScreenInfo { AutomaticMode = true });
            var missing = new ApplicationInfo { ID = 1, FullPath = "/nonexistent/player", TimeDuration = TimeSpan.FromMinutes(1) };
            Assert.True(manager.Start(new List<ApplicationInfo> { missing }, StartContentOption.SingleApp, ScreenContentMode.Application));
            var stale = (Thread)Worker.GetValue(manager);
            var newer = new Thread(() => Thread.Sleep(3000));
            newer.Start();

            Worker.SetValue(manager, newer);
            stale.Join(5000);

            Assert.False(stale.IsAlive);
            Assert.True(manager.IsContentRunning);
            Assert.Same(newer, Worker.GetValue(manager));
        }

        /// <summary>
        /// A worker whose app fails to start reports it on the tray and stops the content itself, without
        /// waiting on or aborting its own thread.
        /// </summary>
        [Fact]
        public void WorkerStoppingAfterItsErrorEndsWithoutWaitingOnItself()
        {
            _ = Tray.Value;
            var manager = new ContentManager(new ScreenInfo { AutomaticMode = true });
            var missing = new ApplicationInfo { ID = 1, FullPath = "/nonexistent/player", TimeDuration = TimeSpan.FromMinutes(1) };

            Assert.True(manager.Start(new List<ApplicationInfo> { missing }, StartContentOption.SingleApp, ScreenContentMode.Application));
            var worker = (Thread)Worker.GetValue(manager);

            Assert.True(worker.Join(3500));
            Assert.False(manager.IsContentRunning);
        }

        /// <summary>
        /// The tray's proxy item shows whether the Gateway's line is in the hosts file: a failed edit (no
        /// hosts file set here) leaves it unchecked.
        /// </summary>
        [Fact]
        public void ProxyItemStaysUncheckedWhenTheHostsFileIsNotChanged()
        {
            var menu = Tray.Value.ContextMenuStrip;
            var proxy = (ToolStripMenuItem)menu.Items[1];

            menu.Invoke(new Action(() => proxy.PerformClick()));

            Assert.False(proxy.Checked);
        }
    }

    /// <summary>
    /// A screen's schedule calendar (its stored schedules, shared with the client's jobs, hence their collection).
    /// </summary>
    [Collection("Gateway")]
    public class ScheduleCalendarTests
    {
        private static readonly FieldInfo Queue = typeof(ContentManager).GetField("ScheduleTriggersQueue", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// A daily window whose start fails (its schedule came without a playlist) still stops, and its next
        /// day's start is taken before the start of a date period that begins later.
        /// </summary>
        [Fact]
        public async Task CalendarGoesOnInTriggerOrderAfterAFailedStart()
        {
            var now = DateTime.Now;
            var screen = new ScreenInfo { ScreenID = "calendar-test-screen" };
            var manager = new ContentManager(screen);
            var daily = new Schedule { Id = 990001, MonitorHandler = screen.ScreenID, ScheduleType = ScheduleType.Daily, StartTime = now.TimeOfDay - TimeSpan.FromMinutes(1), EndTime = now.TimeOfDay + TimeSpan.FromSeconds(3) };
            var period = new Schedule { Id = 990002, MonitorHandler = screen.ScreenID, ScheduleType = ScheduleType.DatePeriod, AllDay = true, StartDate = now.Date.AddDays(2), EndDate = now.Date.AddDays(3), Playlist = new Playlist() };
            try
            {
                manager.CreateSchedule(daily);
                manager.CreateSchedule(period);

                ScheduleTrigger head = null;
                for (var i = 0; i < 100 && head?.TriggerTime.Date != now.Date.AddDays(1); i++)
                {
                    await Task.Delay(100);
                    head = ((Queue<ScheduleTrigger>)Queue.GetValue(manager)).Peek();
                }

                Assert.Equal(daily.Id, head.Schedule.Id);
                Assert.Equal(now.Date.AddDays(1), head.TriggerTime.Date);
            }
            finally
            {
                manager.TurnOffSchedule(daily);
                manager.TurnOffSchedule(period);
            }
        }
    }
}
