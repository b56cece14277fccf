/*
 * Starts the service through ServiceInstall in a temporary install tree and drives its REST API
 * with Get and Post. It checks what the service stored, what it answered and what it asked to run,
 * as read from install.Programs. The tests cover the machine schedule (kept across a restart,
 * refused when invalid, weekly entries), shutdown, client update, the remembered client path and
 * the cleanup of old playlist files. Tests that act on a schedule first wait until the current
 * second is at most 50, then allow up to 75 seconds for the action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using Zenlelin.Domain.Core.Constants.Desktop;
using Zenlelin.Domain.Core.ViewModels.ScheduleViewModels;

namespace RenmeMex.Tests
{
    // The service started under mono-service from an install tree, driven through its REST API (one port, so these
    // tests run one after another).
    public class RenmeMexServiceTests
    {
        private static ScheduleData GetSchedule()
        {
            var serializer = new JavaScriptSerializer();
            // GetSchedule answers with a JSON string that itself holds the schedule's JSON, hence
            // two passes.
            return serializer.Deserialize<ScheduleData>(serializer.Deserialize<string>(ServiceInstall.Get("GetSchedule")));
        }

        [Fact]
        public void ScheduleSetThroughTheApiIsKeptAcrossRestartAndActedOnAtItsMinute()
        {
            using (var install = new ServiceInstall("Desktop.Client"))
            {
                while (DateTime.Now.Second > 50) Thread.Sleep(1000);
                // The second check above decides this: at 12:00:55 the minute 12:01 would begin in
                // 5 s, too soon to start and post; at second 50 or less at least 10 s remain.
                var due = DateTime.Now.AddMinutes(1);
                install.Start();

                // The client's restart, due at the same minute, fails under Mono.
                var answer = ServiceInstall.Post("SetMachineSchedule/JSON/", "{\"ScheduleType\":0,"
                    + $"\"RestartTimeHour\":{due.Hour},\"RestartTimeMinute\":{due.Minute},\"DisplaysOffTimeHour\":{due.Hour},\"DisplaysOffTimeMinute\":{due.Minute},"
                    + $"\"RestartAppTimeHour\":{due.Hour},\"RestartAppTimeMinute\":{due.Minute}}}");
                // Stop and start again, so the schedule read below must have been kept across a
                // restart.
                install.Stop();
                install.Start();
                var schedule = GetSchedule();

                Assert.Equal("\"OK\"", answer);
                Assert.Equal(due.Hour, schedule.RestartTimeHour);
                Assert.Equal(due.Minute, schedule.RestartTimeMinute);
                // No shutdown time was sent, so none may be kept.
                Assert.Null(schedule.ShutdownTimeHour);
                // Nothing may have run yet, since the due minute has not begun.
                Assert.Equal("", install.Programs);
                // Waits up to 75 s, past the due minute; the programs log is shown if the wait
                // fails.
                Assert.True(ServiceInstall.WaitFor(() => install.Programs.Contains("powershell.exe"), 75), install.Programs);
                Assert.Contains("shutdown.exe /r /f /t 0", install.Programs);
                // The displays-off action must appear as a PowerShell SendMessage call with
                // exactly these arguments.
                Assert.Contains("SendMessage(0xFFFF, 0x0112, 0xF170, 2)", install.Programs);
                Assert.DoesNotContain("shutdown.exe /s", install.Programs);
            }
        }

        [Fact]
        public void ScheduleThatCannotBeWrittenLeavesTheKeptOne()
        {
            using (var install = new ServiceInstall("Desktop.Client"))
            {
                install.Start();

                // A valid daily schedule with a 22:30 shutdown is set first, then one with
                // ScheduleType 7, which must be refused.
                ServiceInstall.Post("SetMachineSchedule/JSON/", "{\"ScheduleType\":0,\"ShutdownTimeHour\":22,\"ShutdownTimeMinute\":30}");
                var answer = ServiceInstall.Post("SetMachineSchedule/JSON/", "{\"ScheduleType\":7,\"ShutdownTimeHour\":23,\"ShutdownTimeMinute\":0}");
                install.Stop();
                install.Start();

                Assert.NotEqual("\"OK\"", answer);
                // The refused schedule leaves the kept 22 in place, even after a restart.
                Assert.Equal(22, GetSchedule().ShutdownTimeHour);
            }
        }

        [Fact]
        public void WeeklyScheduleActsOnTodaysEntryOnly()
        {
            using (var install = new ServiceInstall("Desktop.Client"))
            {
                while (DateTime.Now.Second > 50) Thread.Sleep(1000);
                var due = DateTime.Now.AddMinutes(1);
                // Shared fragment: the "Shutdown", "Restart" or "DisplaysOff" prefix turns it into
                // that action's hour field.
                var time = $"TimeHour\":{due.Hour},";
                install.Start();

                // Weekly type 1 with a top-level shutdown, a restart entry for today and a
                // displays-off entry for tomorrow, all at the due minute. The % 7 turns Saturday
                // (6) into Sunday (0).
                ServiceInstall.Post("SetMachineSchedule/JSON/", $"{{\"ScheduleType\":1,\"Shutdown{time}\"ShutdownTimeMinute\":{due.Minute},\"MachineDailySchedules\":["
                    + $"{{\"DayOfWeek\":{(int)due.DayOfWeek},\"Restart{time}\"RestartTimeMinute\":{due.Minute}}},"
                    + $"{{\"DayOfWeek\":{((int)due.DayOfWeek + 1) % 7},\"DisplaysOff{time}\"DisplaysOffTimeMinute\":{due.Minute}}}]}}");

                Assert.True(ServiceInstall.WaitFor(() => install.Programs != "", 75));
                // Two more seconds let any further action show up before the log must equal
                // today's restart alone.
                Thread.Sleep(2000);
                Assert.Equal("shutdown.exe /r /f /t 0\n", install.Programs);
            }
        }

        [Fact]
        public void ShutDownRunsTheShutdownProgram()
        {
            using (var install = new ServiceInstall("Desktop.Client"))
            {
                install.Start();

                Assert.Equal("\"OK\"", ServiceInstall.Get("ShutDown"));
                Assert.True(ServiceInstall.WaitFor(() => install.Programs != "", 10));
                Assert.Equal("shutdown.exe /s /f /t 0\n", install.Programs);
            }
        }

        [Fact]
        public void UpdateClientRefusesAServerDomainWithASpace()
        {
            using (var install = new ServiceInstall("Desktop.Client"))
            {
                install.Start();

                // %20 decodes to a space, making the domain "a b".
                Assert.Equal("\"Invalid server domain.\"", ServiceInstall.Get("UpdateClient?clientInstallerPath=setup.exe&serverDomain=a%20b&serverPortNumber=80"));
            }
        }

        [Fact]
        public void UpdateClientRunsTheInstallerTheClientDownloaded()
        {
            // A unique file in the folder of DesktopConstants.UpdateClientInstallerPath; finally
            // deletes it.
            var installer = Path.Combine(Path.GetDirectoryName(DesktopConstants.UpdateClientInstallerPath), Guid.NewGuid() + ".exe");
            try
            {
                using (var install = new ServiceInstall("Desktop.Client"))
                {
                    // A shell script that writes its arguments into the programs log, so the test
                    // sees how the service called it.
                    File.WriteAllText(installer, $"#!/bin/sh\necho \"$@\" > '{install.ProgramsLog}'\n");
                    Process.Start("chmod", $"+x \"{installer}\"").WaitForExit();
                    install.Start();

                    Assert.Equal("\"OK\"", ServiceInstall.Get("UpdateClient?clientInstallerPath=" + Uri.EscapeDataString(installer) + "&serverDomain=127.0.0.1&serverPortNumber=8080"));
                    Assert.True(ServiceInstall.WaitFor(() => install.Programs != "", 10));
                    // The silent switch comes first, followed by the domain and port taken from
                    // the query.
                    Assert.Equal("/s InstallationType=Client ServerDomain=127.0.0.1 ServerPortNumber=8080\n", install.Programs);
                }
            }
            finally
            {
                File.Delete(installer);
            }
        }

        [Fact]
        public void ClientPathGivenAtStartIsRememberedAndGivesTheClientVersion()
        {
            using (var install = new ServiceInstall("Desktop.Client"))
            {
                var client = Path.Combine(install.Root, "Desktop.Client", "AldeLix.exe");
                // mono-service.exe is copied under the client's name so there is a file with a
                // version to read.
                File.Copy("/usr/lib/mono/4.5/mono-service.exe", client);
                // The path is given only on this first start; the second start must still know it.
                install.Start($"\"--clientpath={client}\"");
                install.Stop();
                install.Start();

                Assert.Equal($"\"{FileVersionInfo.GetVersionInfo(client).FileVersion}\"", ServiceInstall.Get("GetClientVersion"));
            }
        }

        [Fact]
        public void CleanupRemovesAnOldPlaylistFileAndKeepsANewOneAndOneItCannotWrite()
        {
            // The playlist folder the cleanup scans, under CommonApplicationData.
            var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Bravavan Technologies", "zenlelin-client", "playlist-data")).FullName;
            var oldFile = Path.Combine(folder, Guid.NewGuid() + ".rss");
            var newFile = Path.Combine(folder, Guid.NewGuid() + ".rss");
            var lockedFile = Path.Combine(folder, Guid.NewGuid() + ".rss");
            File.WriteAllText(oldFile, "old");
            File.WriteAllText(newFile, "new");
            File.WriteAllText(lockedFile, "old, not writable");
            // Ages go by last access time: 31 days old must be removed and 29 days old kept, so
            // the limit lies between.
            File.SetLastAccessTime(oldFile, DateTime.Now.AddDays(-31));
            File.SetLastAccessTime(newFile, DateTime.Now.AddDays(-29));
            File.SetLastAccessTime(lockedFile, DateTime.Now.AddDays(-31));
            // Not even root may write or delete an immutable file.
            Process.Start("chattr", $"+i \"{lockedFile}\"").WaitForExit();
            try
            {
                using (var install = new ServiceInstall("Desktop.Client"))
                {
                    install.Start();

                    // The old file must be gone within 10 s of the start, while the newer one
                    // stays.
                    Assert.True(ServiceInstall.WaitFor(() => !File.Exists(oldFile), 10));
                    Assert.True(File.Exists(newFile));
                    Thread.Sleep(1000);
                    // The service still answers after it could not delete the immutable file.
                    Assert.Contains("ScheduleType", ServiceInstall.Get("GetSchedule"));
                }
            }
            finally
            {
                // The immutable flag is cleared first, or the delete would fail.
                Process.Start("chattr", $"-i \"{lockedFile}\"").WaitForExit();
                File.Delete(lockedFile);
                File.Delete(newFile);
            }
        }
    }
}
