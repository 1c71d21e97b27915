/*
 * Manages an MSIX package that provides a modern context menu, using the Windows PackageManager
 * API. Register stages the package with an external binaries location and provisions it for all
 * users. Unregister deprovisions and removes it. Enable registers the package when no installed or
 * no provisioned match is found, and otherwise clears its Disabled status. Disable sets that
 * status. Register, Unregister, Enable and Disable first require administrator membership and
 * return false otherwise. Packages are matched by publisher or name prefix, and the async steps
 * are waited on synchronously with a timeout.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GalriTro.Tools;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace GalriTro.ScanWizard
{
    class PackageRegistration : IModernContextMenuRegistration
    {
        private static readonly Logger _logger =
            LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matched with Contains against the package publisher, so any publisher string that
        /// includes it qualifies.
        /// </summary>
        private const string _publisher = "CN=GalriTro";
        /// <summary>
        /// Matched as a case-insensitive prefix of the package full name.
        /// </summary>
        private const string _packageName = "gartanix"; // From Package.appxmanifest

        /// <summary>
        /// True only on Windows 11 or later, as decided by IsWindows11OrGreater.
        /// </summary>
        public bool IsSupported()
        {
            return IsWindows11OrGreater();
        }

        public bool Register(TimeSpan timeout)
        {
            if (!GroupMembership.IsAdministrator())
            {
                _logger.Error("Not enough permissions for registration, please launch within administrative account.");
                return false;
            }

            // The binaries location defaults to the folder of the running assembly.
            string externalloc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // On ARM64 a sibling arm64 folder is used instead; for example, a folder ending in
            // \bin resolves to the same parent ending in \arm64. The msix is then looked up there
            // too.
            if (WindowsPlatformDetector.IsArm64())
            {
                externalloc = Path.GetFullPath(
                    Path.Combine(externalloc, "..\\arm64"));
            }

            string packagePath = Path.Combine(externalloc, @"gartanix.msix");

            var task = RegisterPackage(externalloc, packagePath);
            // A timeout returns false, but the staging task is not cancelled and may still finish
            // later.
            return RunTaskWithTimeout(task, timeout);
        }

        public bool Unregister(TimeSpan timeout)
        {
            if (!GroupMembership.IsAdministrator())
            {
                _logger.Error("Not enough permissions for unregistration, please launch within administrative account.");
                return false;
            }

            var task = UnregisterPackage();
            return RunTaskWithTimeout(task, timeout);
        }

        public bool Enable(TimeSpan timeout)
        {
            if (!GroupMembership.IsAdministrator())
            {
                _logger.Error("Not enough permissions for enabling, please launch within administrative account.");
                return false;
            }

            // When nothing is registered yet, this goes through Register, which checks
            // administrator membership a second time.
            return RegisterOrEnablePackage(timeout);
        }

        public bool Disable()
        {
            if (!GroupMembership.IsAdministrator())
            {
                _logger.Error("Not enough permissions for disabling, please launch within administrative account.");
                return false;
            }

            return DisablePackage();
        }

        /// <summary>        
        /// Cannot rely on Windows.WindowsPlatform.Types (System.Platform) because
        /// it is not guaranteed the latest version of .NET 4.7 was installed.
        /// Checks directly through Environment.OSVersion and its Build field.        
        /// </summary>
        private static bool IsWindows11OrGreater()
        {
            int major = Environment.OSVersion.Version.Major;
            int build = Environment.OSVersion.Version.Build;

            // Windows 11 still reports major version 10, so build 22000 is the dividing line. For
            // example, 10.0.19045 gives false and 10.0.22621 gives true.
            return (major > 10) || (major == 10 && build >= 22000);
        }


        private static async Task<bool> RegisterPackage(string externalLocation, string packagePath)
        {
            try
            {
                // Uri construction throws on a malformed path, and the catch below turns that into
                // false.
                var externalLocationUri = new System.Uri(externalLocation);
                var packageUri = new System.Uri(packagePath);

                _logger.Info($"Binaries location: '{externalLocation}' [uri: {externalLocationUri}]");
                _logger.Info($"Package msix location: '{packagePath}' [uri: {packageUri}]");

                var packageManager = new PackageManager();
                var options = new StagePackageOptions();
                options.ExternalLocationUri = externalLocationUri;

                _logger.Info("Installing package " + packagePath);

                // With the nameless manifest and "build-time" external location, we must provide binaries location when 
                // registering the app, otherwise Windows will look to install location, which contains
                // placeholder stub file, which just gets executed and exits.
                var stagedResult = await packageManager.StagePackageByUriAsync(packageUri, options).AsTask().ConfigureAwait(false);

                _logger.Info("StagePackageByUriAsync completed");

                // A non-null ExtendedErrorCode marks failure even though the await completed
                // without throwing.
                if (stagedResult.ExtendedErrorCode != null)
                {
                    _logger.Error(stagedResult.ExtendedErrorCode,
                        $"Package installation has failed: {stagedResult.ErrorText} [id: {stagedResult.ActivityId}]");

                    return false;
                }

                // Success is confirmed by searching for the package again; an empty match set is
                // treated as failure.
                var packages = FindPackages();

                if(!packages.Any())
                {
                    _logger.Error("Installation has finished, but the package doesn't exist in system.");
                    return false;
                }

                // Each match is provisioned by family name. The first failure returns false at
                // once, and packages provisioned earlier in the loop stay provisioned.
                foreach (var package in packages)
                {
                    _logger.Info("Adding package " + package.Id.FullName + " for all users...");

                    var provisionedResult = await packageManager.ProvisionPackageForAllUsersAsync(package.Id.FamilyName).AsTask().ConfigureAwait(false);

                    if (provisionedResult.ExtendedErrorCode != null)
                    {
                        _logger.Error(provisionedResult.ExtendedErrorCode,
                            $"Package registration for all users has failed: {provisionedResult.ErrorText} [id: {provisionedResult.ActivityId}]");

                        return false;
                    }
                }

                _logger.Info("Registration has finished successfully.");
                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error occured during registration.");
                return false;
            }
        }

        private static async Task<bool> UnregisterPackage()
        {
            try
            {
                // Having nothing installed counts as success.
                var packages = FindPackages();

                if (!packages.Any())
                {
                    _logger.Info("No packages installed, skip.");
                    return true;
                }

                var packageManager = new PackageManager();

                // Each of the three removal steps has its own catch, so a failing step stops
                // neither the later steps nor the next package. Failures are only logged, and the
                // method still returns true.
                foreach (var package in packages)
                {
                    _logger.Info("Unregistering package " + package.Id.FullName + "...");
                    try
                    {
                        await packageManager.DeprovisionPackageForAllUsersAsync(package.Id.FamilyName).AsTask().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "DeprovisionPackageForAllUsersAsync failed");
                    }

                    _logger.Info("Removing package for all users " + package.Id.FullName + "...");
                    try {
                        await packageManager.RemovePackageAsync(package.Id.FullName, RemovalOptions.RemoveForAllUsers);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "RemovePackageAsync(RemoveForAllUsers) failed");
                    }

                    _logger.Info("Removing staged package if still any...");
                    try
                    {
                        // A second removal without options handles a package that is still staged;
                        // a failure here is logged only at Info level.
                        await packageManager.RemovePackageAsync(package.Id.FullName, RemovalOptions.None).AsTask().ConfigureAwait(false);
                    }                    
                    catch (Exception ex)
                    {
                        _logger.Info("RemovePackageAsync(None) failed: " + ex.Message);
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error occured during unregistration.");
                return false;
            }
        }

        /// <summary>
        /// Falls back to a full Register when either no installed or no provisioned match exists.
        /// Otherwise it clears the Disabled status that DisablePackage sets.
        /// </summary>
        private bool RegisterOrEnablePackage(TimeSpan timeout)
        {
            try
            {
                var packages = FindPackages();
                var provisionedPackages = FindProvisionedPackages();

                if (!packages.Any() || !provisionedPackages.Any())
                {
                    _logger.Info("No packages registered");

                    return Register(timeout);
                }
                else
                {
                    var packageManager = new PackageManager();

                    foreach (var package in packages)
                    {
                        _logger.Info("Enabling package " + package.Id.FullName + "...");

                        // ClearPackageStatus is called synchronously, so this branch does not use
                        // the timeout.
                        packageManager.ClearPackageStatus(package.Id.FullName, PackageStatus.Disabled);
                    }

                    return true;
                }              

            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error occured during registration or enabling.");
                return false;
            }
        }

        /// <summary>
        /// Marks every matched package as Disabled without removing it, so Enable can later restore
        /// it by clearing that status. Having nothing installed counts as success.
        /// </summary>
        private static bool DisablePackage()
        {
            try
            {
                var packages = FindPackages();

                if (!packages.Any())
                {
                    _logger.Info("No packages installed, skip.");
                    return true; // nothing to do anyway.
                }
                else
                {
                    var packageManager = new PackageManager();

                    foreach (var package in packages)
                    {
                        _logger.Info("Disabling package " + package.Id.FullName + "...");

                        packageManager.SetPackageStatus(package.Id.FullName, PackageStatus.Disabled);
                    }

                    return true;
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Error occured during disabling.");
                return false;
            }
        }

        /// <summary>
        /// Both finders share the same predicate. The Where filter is deferred, so each Any and
        /// foreach runs it again over the returned collection.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Package> FindPackages()
        {
            var packageManager = new PackageManager();
            return packageManager.FindPackages().Where((Package package) =>
                    package.Id.Publisher.Contains(_publisher)
                    || package.Id.FullName.StartsWith(_packageName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Provisioned packages are the all-users registrations that RegisterPackage creates with
        /// ProvisionPackageForAllUsersAsync.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Package> FindProvisionedPackages()
        {
            var packageManager = new PackageManager();
            return packageManager.FindProvisionedPackages().Where((Package package) =>
                package.Id.Publisher.Contains(_publisher)
                    || package.Id.FullName.StartsWith(_packageName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Blocks the caller until either the task or the delay finishes first. On timeout the task
        /// is left running and false is returned. Otherwise its bool result is read;
        /// RegisterPackage and UnregisterPackage catch their own exceptions, so this normally just
        /// returns their outcome.
        /// </summary>
        private static bool RunTaskWithTimeout(Task<bool> task, TimeSpan timeout)
        {

            Task completedTask = Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false).GetAwaiter().GetResult();

            if (completedTask == task)
            {
                return task.ConfigureAwait(false).GetAwaiter().GetResult();
            }

            _logger.Error("Operation has timed out.");
            return false;
        }

    }
}
