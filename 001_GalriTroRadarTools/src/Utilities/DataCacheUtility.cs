/*
 * Keeps a copy of the last VM payload the backend accepted and uses it to decide whether a new
 * collection needs sending. SaveCache creates the cache directory when needed, with full control
 * for LocalSystem and Administrators, removes the older cache directory and overwrites the cache
 * file. IsVMDataSendingRequired loads the cached copy once per process, falling back to the older
 * location. It then compares collection age, installed software, missing updates and listening
 * ports. Any failure to read or parse the cache counts as needing a send.
 */
using Newtonsoft.Json;
using NLog;
using Radar.SystemCollector.Windows.Rea.Implementation;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace GalriTro.RadarTools.Utilities
{
    internal sealed class DataCacheUtility
    {
        private const string CacheFile = "RadarEndpointData.json";

        private static readonly string DefaultProgramDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static readonly string DefaultCacheDirectory = Path.Combine(DefaultProgramDataDirectory, "JalviBex", "NS", "default", @"Radar\");
        private static readonly string ObsoleteCacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalviBex", "Radar");
        private static readonly string CacheFilePath = Path.Combine(DefaultCacheDirectory, CacheFile);
        private static readonly Encoding DefaultEncoding = Encoding.UTF8;
        /// <summary>
        /// If the latest collection ended more than 7 days after the cached one, a send is forced
        /// whatever the content.
        /// </summary>
        private static readonly TimeSpan MaxTimeSpanBetweenCollection = TimeSpan.FromDays(7);
        private static readonly TimeSpan DelayAfterDirectoryCreation = TimeSpan.FromSeconds(2); // trying to mitigate exceptions

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Loaded at most once per process; SaveCache writes the file but does not refresh this
        /// field.
        /// </summary>
        private static WindowsReaDataCollector _cachedData;

        /// <summary>
        /// Only these two groups receive explicit rules on a newly created cache directory.
        /// </summary>
        private static readonly SecurityIdentifier[] AllowedUserGroupsSids =
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
        };

        /// <summary>
        /// Every failure here is logged as a warning and ends the save without throwing, so caching
        /// never changes the run's outcome.
        /// </summary>
        internal static void SaveCache(string data)
        {
            if (!Directory.Exists(DefaultCacheDirectory))
            {
                Log.Warn("Proper data cache location is not present.");

                // If any access rule cannot be added, the directory is not created and nothing is
                // cached.
                if (!TrySetDirectoryAccessRules(out DirectorySecurity dirSec))
                {
                    return;
                }

                try
                {
                    var di = Directory.CreateDirectory(DefaultCacheDirectory, dirSec);
                    Thread.Sleep(DelayAfterDirectoryCreation);

                    if (!di.Exists)
                    {
                        Log.Warn($"New cache directory in {DefaultProgramDataDirectory} cannot be created and hence unable to save data cache. " +
                                 $"If this message continues to occur please contact software vendor.");
                        return;
                    }

                    Log.Info("New data cache location has been created successfully.");
                }
                catch (UnauthorizedAccessException)
                {
                    Log.Warn($"Insufficient privileges to create new data cache directory in {DefaultProgramDataDirectory} thus unable to cache data.");
                    return;
                }
                catch (DirectoryNotFoundException)
                {
                    Log.Warn($"Invalid default path to new data cache directory in {DefaultProgramDataDirectory} thus unable to cache data.");
                    return;
                }
            }

            // The older directory is deleted recursively on every save where it still exists. A
            // cache that was read from there is therefore gone once a new one is written.
            if (Directory.Exists(ObsoleteCacheDirectory))
            {
                try
                {
                    Directory.Delete(ObsoleteCacheDirectory, true);
                    Log.Debug("The old (no longer valid) data cache location has been deleted successfully.");
                }
                catch (UnauthorizedAccessException)
                {
                    Log.Warn("Insuficient privileges to get rid of the old (no longer valid) data cache location.");
                }

            }

            try
            {
                // Replaces any previous cache file with the full payload, encoded as UTF-8.
                File.WriteAllText(CacheFilePath, data, DefaultEncoding);
            }
            catch (UnauthorizedAccessException)
            {
                Log.Warn($"Insuficient privileges to save data cache.");
                return;
            }
            catch (DirectoryNotFoundException)
            {
                Log.Warn($"Apparently cache directory in {DefaultProgramDataDirectory} is not trully present at this moment and hence unable to save data cache.");
                return;
            }

            Log.Info("Data cache has been saved successfully.");
        }

        /// <summary>
        /// Returns true at the first check that differs, and false only when every check matches.
        /// With no usable cache it returns true.
        /// </summary>
        internal static bool IsVMDataSendingRequired(WindowsReaDataCollector latestData)
        {
            if (!TryInitializeCachedData())
            {
                return true;
            }

            // If the latest data has no collection info, the difference is null and the age check
            // is skipped. If the cached data has none, DateTime.MinValue makes the span huge,
            // which forces a send. Example: end times 8 days apart exceed 7 days and return true,
            // while 6 days apart fall through.
            TimeSpan? timeSpan = latestData.CollectionInfoData?.EndDateTime - (_cachedData.CollectionInfoData?.EndDateTime ?? DateTime.MinValue);

            if (timeSpan > MaxTimeSpanBetweenCollection)
            {
                Log.Debug($"Maximal allowed time span of {MaxTimeSpanBetweenCollection.TotalDays} days " +
                          $"between the current and the last collection has been exceeded ({timeSpan.Value.TotalHours:0} hours).");
                return true;
            }

            // Counts are compared before the sorted sequences, so lists of different lengths
            // return early.
            if (latestData.WindowsInstalledSoftwareInfoData.Count() != _cachedData.WindowsInstalledSoftwareInfoData.Count())
            {
                Log.Info("The number of installed software currently collected is different to the last one sent.");
                return true;
            }

            if (latestData.WindowsMissingUpdatesInfoData.Count() != _cachedData.WindowsMissingUpdatesInfoData.Count())
            {
                Log.Info("The number of missing updates currently collected is different to the last one sent.");
                return true;
            }

            // Both sides are sorted by the same key, so collection order does not matter.
            // SequenceEqual then compares the elements pairwise with their default equality.
            if (!latestData.WindowsInstalledSoftwareInfoData.OrderBy(s => s.Entry).SequenceEqual(_cachedData.WindowsInstalledSoftwareInfoData.OrderBy(s => s.Entry)))
            {
                Log.Info("Installed software list currently collected is different to the last one sent.");
                return true;
            }

            if (!latestData.WindowsMissingUpdatesInfoData.OrderBy(m => m.WindowsUpdateInfo.UpdateId).SequenceEqual(_cachedData.WindowsMissingUpdatesInfoData.OrderBy(m => m.WindowsUpdateInfo.UpdateId)))
            {
                Log.Info("Updates list currently collected is different to the last one sent.");
                return true;
            }

            var latestPorts = latestData.PortsInfoData.GetObservedPorts();
            var cachedPorts = _cachedData.PortsInfoData.GetObservedPorts();

            // Ports are compared in the order GetObservedPorts returns them, without sorting.
            if (!latestPorts.SequenceEqual(cachedPorts))
            {
                Log.Info("Active port listeners list currently collected is different to the last one sent.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the current cache file and falls back to the older location. Returns false when
        /// neither file exists, when the file is empty, or when reading or deserializing throws.
        /// </summary>
        private static bool TryInitializeCachedData()
        {
            if (_cachedData != null)
            {
                return true;
            }

            var path = CacheFilePath;

            if (!File.Exists(CacheFilePath))
            {
                var filePath = Path.Combine(ObsoleteCacheDirectory, CacheFile);
                if (!File.Exists(filePath))
                {
                    return false;
                }
                Log.Warn("Old data cache location is in use for reading.");
                path = filePath;
            }

            try
            {
                var cacheData = File.ReadAllText(path, DefaultEncoding);
                if (string.IsNullOrEmpty(cacheData))
                {
                    Log.Warn("Data cache does not contain any content. Thus no data to compare with available.");
                    return false;
                }
                _cachedData = JsonConvert.DeserializeObject<WindowsReaDataCollector>(cacheData);
            }
            catch (UnauthorizedAccessException)
            {
                Log.Warn("Insuficient privileges to read in data cache conetnt. Thus, no data to compare with available.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, $"Cannot deserialze cached data. It must have been malformed. Thus no data to compare with available.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The inherit flags make the rule apply to files and subdirectories created inside the
        /// cache directory.
        /// </summary>
        private static FileSystemAccessRule GetFullControlAccessRule(IdentityReference sid)
        {
            return new FileSystemAccessRule(sid, 
                FileSystemRights.FullControl, 
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, 
                PropagationFlags.None, 
                AccessControlType.Allow);
        }

        /// <summary>
        /// Builds a fresh security descriptor with one full-control rule per allowed group. It
        /// still tries every group after a failure, but returns false if any rule could not be
        /// added.
        /// </summary>
        private static bool TrySetDirectoryAccessRules(out DirectorySecurity dirSecurity)
        {
            var successful = true;
            dirSecurity = new DirectorySecurity();

            foreach (var groupSid in AllowedUserGroupsSids)
            {
                try
                {
                    dirSecurity.AddAccessRule(GetFullControlAccessRule(groupSid));
                }
                catch (SystemException ex)
                {
                    Log.Warn(ex, $"Cannot add access rule with {groupSid} group identity.");
                    successful = false;
                }

            }

            return successful;
        }
    }
}
