/*
 * These tests call Program.Main with context-menu flags and check the result in the registry under
 * HKEY_CLASSES_ROOT or, for the modern menu, through the Windows package manager.
 * ClassicMenuRegistered is the shared probe: it reads the three verb command keys and treats them
 * as a single unit. Dispose runs --uninstall before the base fixture deletes the temp folder, so a
 * registration made by one test is removed before the next test starts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Windows.Management.Deployment;
using Xunit;

namespace GalriTro.ScanWizard.Tests
{
    public class ContextMenuTests : StoreFixture
    {
        /// <summary>
        /// The verb covers all files, directories and drives. Index 0, the all-files entry, is the
        /// one whose command text is checked.
        /// </summary>
        private static readonly string[] VerbKeys = { @"*\shell\GalriTroScanWizard", @"Directory\shell\GalriTroScanWizard", @"Drive\shell\GalriTroScanWizard" };

        private static bool ClassicMenuRegistered()
        {
            // OpenSubKey opens read-only and returns null for a key that does not exist, so the
            // list holds a null for each absent command key.
            var present = VerbKeys.Select(key => Registry.ClassesRoot.OpenSubKey(key + @"\command")).ToList();
            try
            {
                // A half-registered menu fails the test: either all three command keys exist or
                // none of them do.
                Assert.True(present.All(key => key != null) || present.All(key => key == null));
                if (present[0] == null)
                {
                    return false;
                }
                // The command line is stored as the key's default value, which has an empty name.
                var command = (string)present[0].GetValue(string.Empty);
                Assert.Contains("GalriTro.ScanWizard.exe\" /ScanType=folder \"%1\"", command);
                return true;
            }
            finally
            {
                // The finally block disposes the opened keys even when an assertion throws.
                present.ForEach(key => key?.Dispose());
            }
        }

        public override void Dispose()
        {
            // The exit code is ignored here because uninstalling with nothing registered still
            // returns 0.
            Program.Main(new[] { "--uninstall" });
            base.Dispose();
        }

        [Fact]
        public void InstallRegistersTheClassicMenuWhereTheModernOneIsNotSupported()
        {
            Assert.Equal(0, Program.Main(new[] { "--install" }));

            Assert.True(ClassicMenuRegistered());
        }

        [Fact]
        public void UninstallRemovesTheMenusAndCountsMissingKeysAsDone()
        {
            Program.Main(new[] { "--install" });

            Assert.Equal(0, Program.Main(new[] { "--uninstall" }));
            Assert.False(ClassicMenuRegistered());
            // A second uninstall finds every key already gone and must still report success.
            Assert.Equal(0, Program.Main(new[] { "--uninstall" }));
        }

        [Fact]
        public void EnableClassicRegistersTheClassicMenu()
        {
            Assert.Equal(0, Program.Main(new[] { "--enable-classic" }));

            Assert.True(ClassicMenuRegistered());
        }

        [Fact]
        public void DisableRemovesTheClassicMenu()
        {
            Program.Main(new[] { "--enable-classic" });

            Assert.Equal(0, Program.Main(new[] { "--disable" }));

            Assert.False(ClassicMenuRegistered());
        }

        [Fact]
        public async System.Threading.Tasks.Task ModernMenuIsDisabledEnabledAndUnregistered()
        {
            var manager = new PackageManager();
            // Builds a minimal MSIX package in the per-test folder: a zip holding only an
            // AppxManifest.xml with a package identity.
            var msix = Path.Combine(Folder, "gartanix.msix");
            using (var zip = ZipFile.Open(msix, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open()))
            {
                writer.Write("<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Identity Name=\"gartanix\" Publisher=\"CN=GalriTro\" Version=\"1.0.0.0\" /></Package>");
            }
            // A null ExtendedErrorCode means staging succeeded.
            Assert.Null((await manager.StagePackageByUriAsync(new Uri(msix), new StagePackageOptions())).ExtendedErrorCode);
            // Single() expects the staged package to be the only one the manager finds.
            var package = manager.FindPackages().Single();
            await manager.ProvisionPackageForAllUsersAsync(package.Id.FamilyName);
            // Disable, Enable and Unregister must each return true, and each is then checked
            // against the package status the manager reports.
            var registration = new PackageRegistration();

            Assert.True(registration.Disable());
            Assert.Equal(PackageStatus.Disabled, manager.FindPackages().Single().Status);

            Assert.True(registration.Enable(TimeSpan.FromSeconds(10)));
            Assert.Equal(PackageStatus.OK, manager.FindPackages().Single().Status);

            Assert.True(registration.Unregister(TimeSpan.FromSeconds(10)));
            Assert.Empty(manager.FindPackages());
        }
    }
}
