/*
 * End-to-end tests of the agent's run. Each test calls EntryPoint.Main through the fixture and
 * checks the outbox topics local-identities and local-vuln-scan, the cache file, the two status
 * settings and the log. Registry values written here reach the run through the keys ReaMode reads.
 * Clearing the in-process cache copy stands for a later process. The tests cover sending,
 * resending on change or age, eligibility, status order, failures, arguments, a second instance
 * and the debug switch.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GalriTro.RadarTools.Entities;
using GalriTro.Tools;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriTro.RadarTools.Tests
{
    public class EntryPointTests : AgentFixture
    {
        [Fact]
        public void RunSendsIdentityAndVmDataAndSavesTheCache()
        {
            Eligible();

            Run();

            // Sent counts files under outbox\<topic>, so one each means a single identity send and
            // a single VM-data send.
            Assert.Equal(1, Sent("local-identities"));
            Assert.Equal(1, Sent("local-vuln-scan"));
            var payload = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "outbox", "local-vuln-scan")).Single()));
            Assert.Equal(Environment.MachineName, (string)payload["WindowsOsInfoData"]["WinsName"]);
            // JObject reparses and reformats both sides, so this checks that the cache holds the
            // same JSON as the sent payload, whatever the layout of either file.
            Assert.Equal(payload.ToString(), JObject.Parse(File.ReadAllText(CacheFile)).ToString());
            Assert.Equal(RadarProductStatus.Ok, MainStatus);
            Assert.Equal(RadarProductDetailedStatus.Ok, DetailedStatus);
        }

        [Fact]
        public void UnchangedDataIsNotSentAgain()
        {
            Eligible();
            AddSoftwareAndUpdate();
            Run();
            // Only the in-process copy is dropped and the cache file stays, so the second run
            // compares fresh data against what the first run saved.
            ResetCachedCopy();

            Run();

            // Identity goes out on both runs, while the unchanged VM data is held back: 2 against
            // 1.
            Assert.Equal(2, Sent("local-identities"));
            Assert.Equal(1, Sent("local-vuln-scan"));
            Assert.Equal(RadarProductStatus.Ok, MainStatus);
            Assert.Equal(RadarProductDetailedStatus.Ok, DetailedStatus);
        }

        [Theory]
        [InlineData("software")]
        [InlineData("update")]
        [InlineData("ports")]
        [InlineData("age")]
        public void ChangedDataIsSentAgain(string change)
        {
            Eligible();
            AddSoftwareAndUpdate();
            Run();
            ResetCachedCopy();
            TcpListener listener = null;

            switch (change)
            {
                case "software":
                    // Same count, another version: only the item comparison tells.
                    using (var key = Registry.CurrentUser.CreateSubKey(SoftwareKey))
                    {
                        key.SetValue("DisplayVersion", "2.0");
                    }
                    break;
                case "update":
                    // The sibling key KB-TEST-1-2 adds a second missing update, so the list
                    // differs from the cached one only in length.
                    Registry.LocalMachine.CreateSubKey(UpdateKey + "-2").Dispose();
                    break;
                case "ports":
                    // Port 0 lets the system pick a free port, so one new listening port appears
                    // whatever ports are already in use.
                    listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    break;
                case "age":
                    var cache = JObject.Parse(File.ReadAllText(CacheFile));
                    // The data stays the same, but the saved collection end moves eight days back,
                    // which is old enough for the run to send again.
                    cache["CollectionInfoData"]["EndDateTime"] = DateTime.UtcNow.AddDays(-8);
                    File.WriteAllText(CacheFile, cache.ToString());
                    break;
            }
            try
            {
                Run();
            }
            finally
            {
                listener?.Stop();
                // CleanRegistry deletes only KB-TEST-1's own tree, not this sibling, so it is
                // removed here. The finally block still does this, and stops the listener, if Run
                // throws.
                Registry.LocalMachine.DeleteSubKeyTree(UpdateKey + "-2", false);
            }

            Assert.Equal(2, Sent("local-vuln-scan"));
            Assert.Equal(RadarProductStatus.Ok, MainStatus);
        }

        [Fact]
        public void WithoutSubscriptionTheRunIsDisabledAndCollectsNothing()
        {
            Set("common.radar.enabled", true);
            // Setting Ok first shows that the run writes Disabled, rather than leaving an unset
            // value behind.
            Set("status.common.radar.main_status", RadarProductStatus.Ok);

            Run();

            Assert.Equal(RadarProductDetailedStatus.SubscriptionExpired, DetailedStatus);
            Assert.Equal(RadarProductStatus.Disabled, MainStatus);
            Assert.Equal(0, Sent("local-identities"));
            Assert.False(File.Exists(CacheFile));
        }

        [Fact]
        public void ModuleOffWithSchedulerSetIsSwitchedOnAndRuns()
        {
            Set("status.windows.secl.subscription.valid", true);
            // Both scheduler tasks are active and the next scheduled run is an hour ahead. In this
            // setup the run switches the off module on and then sends.
            Set("windows.advanced_scheduler.local_tasks", new[]
            {
                new ScheduledTaskEntity { Id = "vulnerability_scan_scheduled", IsActive = true },
                new ScheduledTaskEntity { Id = "vulnerability_scan_on_software_changed", IsActive = true }
            });
            Set("local.windows.advanced_scheduler.tasks.next_execution_time.vulnerability_scan_scheduled", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds());

            Run();

            Assert.True(Get<bool>("common.radar.enabled"));
            Assert.Equal(1, Sent("local-vuln-scan"));
            Assert.Equal(RadarProductStatus.Ok, MainStatus);
        }

        /// <summary>
        /// The first row leaves the software-change task inactive. The second has both tasks active
        /// but puts the next run an hour in the past. Either way the module stays off with
        /// ErrorEnabling.
        /// </summary>
        [Theory]
        [InlineData(true, false, 1)]
        [InlineData(true, true, -1)]
        public void ModuleOffWithoutProperSchedulerIsNotEnabled(bool scheduledActive, bool softwareChangeActive, int nextRunInHours)
        {
            Set("status.windows.secl.subscription.valid", true);
            Set("status.common.radar.main_status", RadarProductStatus.Ok);
            Set("windows.advanced_scheduler.local_tasks", new[]
            {
                new ScheduledTaskEntity { Id = "vulnerability_scan_scheduled", IsActive = scheduledActive },
                new ScheduledTaskEntity { Id = "vulnerability_scan_on_software_changed", IsActive = softwareChangeActive }
            });
            Set("local.windows.advanced_scheduler.tasks.next_execution_time.vulnerability_scan_scheduled", DateTimeOffset.UtcNow.AddHours(nextRunInHours).ToUnixTimeSeconds());

            Run();

            Assert.Equal(RadarProductDetailedStatus.ErrorEnabling, DetailedStatus);
            Assert.Equal(RadarProductStatus.Disabled, MainStatus);
            Assert.False(Get<bool>("common.radar.enabled"));
            Assert.Equal(0, Sent("local-vuln-scan"));
        }

        [Fact]
        public void StatusesFollowTheSteps()
        {
            Eligible();

            Run();

            var log = Log();
            var steps = new[] { "detailed_status has been updated to Collecting", "main_status has been updated to Scanning", "detailed_status has been updated to Checking", "detailed_status has been updated to Sending", "detailed_status has been updated to Ok", "main_status has been updated to Ok" };
            // IndexOf finds each message's first occurrence, or -1 when it is absent. The
            // positions equal their sorted copy only if the steps were logged in this order.
            var positions = steps.Select(step => log.IndexOf(step, StringComparison.Ordinal)).ToList();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(position => position), positions);
        }

        [Fact]
        public void RefusedSendIsErrorSendingAndKeepsNoCache()
        {
            Eligible();
            Directory.CreateDirectory(Folder);
            // A plain file named outbox sits where the topic folders would be created, so the send
            // fails. The run then reports Error and ErrorSending and saves no cache.
            File.WriteAllText(Path.Combine(Folder, "outbox"), "in the way");

            Run();

            Assert.Equal(RadarProductStatus.Error, MainStatus);
            Assert.Equal(RadarProductDetailedStatus.ErrorSending, DetailedStatus);
            Assert.False(File.Exists(CacheFile));
        }

        [Fact]
        public void AnyArgumentEndsTheRunWithNothingWritten()
        {
            Eligible();
            var settings = File.ReadAllText(Path.Combine(Folder, "settings.json"));

            Run("/now");

            Assert.Equal(settings, File.ReadAllText(Path.Combine(Folder, "settings.json")));
            Assert.False(Directory.Exists(Path.Combine(Folder, "outbox")));
        }

        [Fact]
        public void SecondInstanceEndsWithItsWarning()
        {
            Eligible();

            // Holding the lock under the id that matches this user's administrator status makes
            // the run see another instance, because FileShare.None blocks a second open even from
            // this process.
            using (new SingleInstanceGuard(GroupMembership.IsAdministrator() ? "CE129293-25CA-4CFB-BFBA-F848FB97EAD5" : "2557B2E6-74DA-46A8-97A6-BBCE78C01759"))
            {
                Run();
            }

            Assert.Contains("another one is in progress", Log());
            Assert.False(Directory.Exists(Path.Combine(Folder, "outbox")));
            Assert.Null(DetailedStatus);
        }

        [Fact]
        public void DebugSwitchRecordsCommandLineAndUsageStatus()
        {
            Eligible();
            // RadarDebug = 1 under OneClient switches debug on. The run then records under the
            // sibling Radar key, and CleanRegistry removes the whole DebugKey tree afterwards.
            using (var key = Registry.LocalMachine.CreateSubKey(DebugKey + @"\OneClient"))
            {
                key.SetValue("RadarDebug", 1);
            }

            Run();

            using (var key = Registry.LocalMachine.OpenSubKey(DebugKey + @"\Radar"))
            {
                Assert.Equal(string.Empty, key.GetValue("LastCommandLine"));
                Assert.Equal("open", key.GetValue("LastUsageStatus"));
            }
        }

        private static void AddSoftwareAndUpdate()
        {
            // Only DisplayName and DisplayVersion are set, so the collected entry's Publisher is
            // null.
            using (var key = Registry.CurrentUser.CreateSubKey(SoftwareKey))
            {
                key.SetValue("DisplayName", "GalriTro Test App");
                key.SetValue("DisplayVersion", "1.0");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UpdateKey))
            {
                key.SetValue("Title", "Test update");
            }
        }

        /// <summary>
        /// A later run is a new process for the agent: it reads the cache from disk again.
        /// </summary>
        private static void ResetCachedCopy()
        {
            typeof(GalriTro.RadarTools.Utilities.DataCacheUtility).GetField("_cachedData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        }
    }
}
