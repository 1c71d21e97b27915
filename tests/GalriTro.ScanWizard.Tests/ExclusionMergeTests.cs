/*
 * Writes an exclusion list as JSON into the test folder, runs ExclusionMerge.Run on it, and reads
 * the resulting settings table back through the fixture's store helpers. Together the tests fix
 * three rules: entries matching ignoring case are not added twice, the global table is used
 * instead of the admin table once it holds entries, and an unreadable or null path returns 1.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace GalriTro.ScanWizard.Tests
{
    public class ExclusionMergeTests : StoreFixture
    {
        private const string GlobalTable = "windows.scanning_exclusions.global_exclusions";
        private const string AdminTable = "windows.scanning_exclusions.excluded_paths_by_admin";

        /// <summary>
        /// Returns the path to pass to Run. Every call overwrites the same file.
        /// </summary>
        private string WriteList(params ExcludedApp[] apps)
        {
            var file = Path.Combine(Folder, "exclusions.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(apps));
            return file;
        }

        [Fact]
        public void MergesIntoTheAdminTableWithoutDuplicates()
        {
            Set(AdminTable, new[] { new ExcludedApp("EICAR-Test-File", "malware", "/tmp/a") });
            // The first entry differs from the stored one only in case and path, so it is expected
            // to merge away; only "Other" is new.
            var file = WriteList(new ExcludedApp("eicar-test-file", "MALWARE", "/tmp/b"), new ExcludedApp("Other", "riskware", "/tmp/c"));

            Assert.Equal(0, ExclusionMerge.Run(file));

            var table = JsonConvert.DeserializeObject<List<ExcludedApp>>(GetJson(AdminTable));
            // The expected table has two entries, not three. The stored entry keeps its original
            // casing, and both are compared as two-argument ExcludedApp values.
            Assert.Equal(new[] { new ExcludedApp("EICAR-Test-File", "malware"), new ExcludedApp("Other", "riskware") }, table);
        }

        [Fact]
        public void PrefersTheGlobalTableOnceItHoldsExclusions()
        {
            Set(GlobalTable, new[] { new ExcludedApp("First", "malware") });
            var file = WriteList(new ExcludedApp("Second", "spyware"));

            Assert.Equal(0, ExclusionMerge.Run(file));

            Assert.Equal(2, JsonConvert.DeserializeObject<List<ExcludedApp>>(GetJson(GlobalTable)).Count);
            // Null means nothing was ever written to the admin table.
            Assert.Null(GetJson(AdminTable));
        }

        [Fact]
        public void UnreadableListFails()
        {
            Assert.Equal(1, ExclusionMerge.Run(Path.Combine(Folder, "missing.json")));
            Assert.Equal(1, ExclusionMerge.Run(null));
        }
    }
}
