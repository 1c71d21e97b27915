/*
 * Each test gets a new temporary folder through GALRITRO_DATA_DIR, and the agent's cache file, its
 * in-process copy and the test registry keys are cleared before the test and again in Dispose. Run
 * executes EntryPoint.Main to completion. Set and Get go through SettingsApi. Sent and Log read
 * the outbox and log files under that folder. The environment variable, the cache's static fields
 * and the registry are shared by the whole process, so the assembly attribute turns off parallel
 * test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GalriTro.Api;
using GalriTro.RadarTools.Entities;
using GalriTro.RadarTools.Utilities;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriTro.RadarTools.Tests
{
    /// <summary>
    /// Each test gets its own settings folder and a clean agent cache and registry.
    /// </summary>
    public abstract class AgentFixture : IDisposable
    {
        /// <summary>
        /// Sits under the Uninstall path that ReaMode reads, and tests create it under CurrentUser,
        /// so values set there show up as installed software. UpdateKey sits under the
        /// missing-updates path ReaMode reads from LocalMachine.
        /// </summary>
        protected const string SoftwareKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GalriTroTestApp";
        protected const string UpdateKey = @"SOFTWARE\JalviBex_Stubs\MissingUpdates\KB-TEST-1";
        protected const string DebugKey = @"SOFTWARE\JalviBex_Debug";

        /// <summary>
        /// Each fixture instance gets a new GUID, and xUnit builds a new instance for each test, so
        /// no two tests share a folder.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "radar-tests-" + Guid.NewGuid().ToString("N"));

        protected AgentFixture()
        {
            Environment.SetEnvironmentVariable("GALRITRO_DATA_DIR", Folder);
            ResetCache();
            CleanRegistry();
        }

        /// <summary>
        /// Read by reflection from a private static field. If that field is renamed, GetField
        /// returns null and every use here throws NullReferenceException.
        /// </summary>
        protected static string CacheFile => (string)typeof(DataCacheUtility).GetField("CacheFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Forgets the cache on disk and the copy the agent keeps for the process.
        /// </summary>
        protected static void ResetCache()
        {
            // Nulling the private static copy makes the next Run load the cache from disk, which
            // is deleted next, as if no run had happened.
            typeof(DataCacheUtility).GetField("_cachedData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            if (File.Exists(CacheFile))
            {
                File.Delete(CacheFile);
            }
        }

        protected static void Run(params string[] args)
        {
            // GetAwaiter().GetResult() blocks until Main ends and rethrows its exception
            // unwrapped, not as an AggregateException.
            EntryPoint.Main(args).GetAwaiter().GetResult();
        }

        protected static void Set(string name, object value)
        {
            using (var cosmos = new CosmosApi(CosmosScope.System, "tests"))
            {
                new SettingsApi(cosmos).SetValue(name, value);
            }
        }

        protected static T Get<T>(string name, T defaultValue = default(T))
        {
            using (var cosmos = new CosmosApi(CosmosScope.System, "tests"))
            {
                return new SettingsApi(cosmos).GetValue(name, defaultValue);
            }
        }

        /// <summary>
        /// A valid subscription and the module on: a run that may go all the way.
        /// </summary>
        protected static void Eligible()
        {
            Set("status.windows.secl.subscription.valid", true);
            Set("common.radar.enabled", true);
        }

        protected RadarProductStatus MainStatus => Get("status.common.radar.main_status", RadarProductStatus.NoDataSent);

        protected RadarProductDetailedStatus? DetailedStatus => Get<RadarProductDetailedStatus?>("status.common.radar.detailed_status");

        protected int Sent(string topic)
        {
            var folder = Path.Combine(Folder, "outbox", topic);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;
        }

        protected string Log()
        {
            return string.Concat(Directory.GetFiles(Path.Combine(Folder, "Logs"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private static void CleanRegistry()
        {
            // With false, a missing key is not an error, so cleanup works whether or not the test
            // created the key.
            Registry.CurrentUser.DeleteSubKeyTree(SoftwareKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(UpdateKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(DebugKey, false);
        }

        public void Dispose()
        {
            Set("status.windows.secl.subscription.valid", false);
            ResetCache();
            CleanRegistry();
            Environment.SetEnvironmentVariable("GALRITRO_DATA_DIR", null);
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
