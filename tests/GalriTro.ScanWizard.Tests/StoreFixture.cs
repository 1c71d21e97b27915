/*
 * Base class for tests that use the local store. The constructor points the data-directory
 * environment variable at a fresh temp folder, and Dispose clears the variable and deletes the
 * folder. Set and GetJson open a system-scope CosmosApi on every call. Parallel test runs are
 * switched off for the assembly because the variable is process-wide, and concurrent tests would
 * overwrite each other's folder.
 */
using System;
using System.IO;
using System.Threading;
using GalriTro.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriTro.ScanWizard.Tests
{
    /// <summary>
    /// Each test gets its own local store folder.
    /// </summary>
    public abstract class StoreFixture : IDisposable
    {
        /// <summary>
        /// The "N" Guid format gives 32 hex digits with no dashes, so each test instance gets its
        /// own folder name.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "wizard-tests-" + Guid.NewGuid().ToString("N"));

        protected StoreFixture()
        {
            Environment.SetEnvironmentVariable("GALRITRO_DATA_DIR", Folder);
            Directory.CreateDirectory(Folder);
        }

        protected static void Set(string name, object value)
        {
            using (var cosmos = new CosmosApi(CosmosScope.System, "tests"))
            {
                new SettingsApi(cosmos).SetValue(name, value);
            }
        }

        protected static string GetJson(string name)
        {
            using (var cosmos = new CosmosApi(CosmosScope.System, "tests"))
            {
                return cosmos.GetJson(name);
            }
        }

        /// <summary>
        /// Waits up to ten seconds for a setting that another thread writes.
        /// </summary>
        protected static string WaitFor(string name, string expected)
        {
            string json = null;
            // 100 attempts of 100 ms add up to the ten seconds. The loop stops early on a match
            // and otherwise returns the last value read, so a failed assertion shows what was
            // actually stored.
            for (var attempt = 0; attempt < 100 && json != expected; attempt++)
            {
                Thread.Sleep(100);
                json = GetJson(name);
            }
            return json;
        }

        public virtual void Dispose()
        {
            // The recursive delete removes every file the test wrote under the folder.
            Environment.SetEnvironmentVariable("GALRITRO_DATA_DIR", null);
            Directory.Delete(Folder, true);
        }
    }
}
