using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AldeLix.DraroLio.Content_manager;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.Util.Enums;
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

        [Fact]
        public async Task PlaylistStartReturnsWhenItsWorkerEndsBeforeItPicksAnApp()
        {
            var manager = new ContentManager(new ScreenInfo1 { AutomaticMode = true });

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
            var manager = new ContentManager(new ScreenInfo1 { AutomaticMode = true });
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
    }
}
