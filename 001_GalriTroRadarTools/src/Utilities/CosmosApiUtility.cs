/*
 * Wraps the product settings store in a lazily created singleton that reads and writes the agent's
 * main and detailed status, the enabled flag, subscription validity and scheduler tasks.
 * TryGetInstance builds the instance on demand, and only in an administrator process. It first
 * creates the Cosmos connection with retries, then a caching settings api on top of it. Reads and
 * writes swallow exceptions and return the default or false. SetMainStatus with cleanup disposes
 * both the settings api and the connection, and the next TryGetInstance then builds a fresh
 * instance.
 */
using System;
using GalriTro.Api;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using GalriTro.RadarTools.Entities;
using GalriTro.Tools;

namespace GalriTro.RadarTools.Utilities
{
    internal sealed class CosmosApiUtility
    {
        private const string ScheduledTasksSettingName = "windows.advanced_scheduler.local_tasks";
        private const string TaskNextExecutionTime = "local.windows.advanced_scheduler.tasks.next_execution_time";
        private const string MainStatusSettingName = "status.common.radar.main_status";
        private const string DetailedStatusSettingName = "status.common.radar.detailed_status";
        private const string RadarEnabledSettingName = "common.radar.enabled";
        private const string SubscriptionValidSettingName = "status.windows.secl.subscription.valid";

        private const string VulnerabilityScanScheduledTaskId = "vulnerability_scan_scheduled";
        private const string VulnerabilityScanSoftwareChangeTaskId = "vulnerability_scan_on_software_changed";

        /// <summary>
        /// Allows up to 101 construction attempts, 1 second apart; only the first 3 failures are
        /// logged.
        /// </summary>
        private const uint InitializerAttemptsLimit = 100;
        private const uint InitializerAttemptsLogLimit = 3;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static readonly CosmosScope DefaultScope = CosmosScope.System;
        private static readonly TimeSpan CosmosInitInterval = TimeSpan.FromSeconds(1);

        private static readonly string[] VulnerabilityScheduledTaskIds = new [] {VulnerabilityScanScheduledTaskId, VulnerabilityScanSoftwareChangeTaskId};

        private static CosmosApiUtility _instance;
        /// <summary>
        /// Every TryGetInstance call in a non-admin process retries initialization, so this flag
        /// keeps the insufficient-privileges message to once per process.
        /// </summary>
        private static bool _isAlreadyRun;

        private volatile uint _initializeAttemptCounter;
        private CosmosApi _cosmos;
        private ISettings _settings;

        private CosmosApiUtility()
        {
        }

        /// <summary>
        /// Reinitializes when there is no instance or when CleanUp has cleared its settings. It
        /// blocks the caller until initialization ends and returns false if no instance was left.
        /// </summary>
        internal static bool TryGetInstance(out CosmosApiUtility cosmosApiUtility)
        {
            if (_instance?._settings == null)
            {
                InitializeSettingsApi().Wait();
            }

            return (cosmosApiUtility = _instance) != null;
        }

        internal void SetMainStatus(RadarProductStatus status, bool cleanup = true, bool isRadarEnabled = true)
        {
            // Writes only when the stored value differs. An unset status reads as NoDataSent, or
            // as Disabled when isRadarEnabled is false.
            if (GetCurrentStatus(isRadarEnabled) != status)
            {
                SetValue(MainStatusSettingName, status);
            }

            if (cleanup)
            {
                CleanUp();
            }
        }

        internal void SetDetailedStatus(RadarProductDetailedStatus status)
        {
            SetValue(DetailedStatusSettingName, status);
        }

        /// <summary>
        /// False when the enabled flag is missing or unreadable. Also false when the main status is
        /// Disabled, even if the flag is true.
        /// </summary>
        internal bool IsModuleEnabled => GetValue(RadarEnabledSettingName, false) && !(GetCurrentStatus() == RadarProductStatus.Disabled);

        /// <summary>
        /// This property has a side effect: each read writes true to the enabled setting.
        /// </summary>
        internal bool EnableModule => SetValue(RadarEnabledSettingName, true);

        internal bool IsSchedulerSetProperly()
        {
            var tasksData = GetValue<List<ScheduledTaskEntity>>(ScheduledTasksSettingName, null);

            if (tasksData == null)
            {
                Log.Warn("Unable to read scheduler data setting. Please verify whether Cosmos modules are operational.");
                return false;
            }

            // Both vulnerability task ids must be listed and active. The scheduled task's next
            // execution time, read as 1 when unset, must also pass
            // DateTimeHelpers.IsFutureDateTime.
            if(VulnerabilityScheduledTaskIds.Any(id => !tasksData.Any(t => t.Id == id  && t.IsActive)) 
               || !DateTimeHelpers.IsFutureDateTime(GetValue(TaskNextExecutionTime + $".{VulnerabilityScanScheduledTaskId}", 1)))
            {
                Log.Warn("Elements VM endpoint agent task is not present in the scheduler. Please verify whether the agent has been properly enabled on the portal.");
                return false;
            }
            return true;
        }

        internal bool IsSubscriptionValid() => GetValue(SubscriptionValidSettingName, false);

        private RadarProductStatus GetCurrentStatus(bool isRadarEnabled = true) => GetValue(MainStatusSettingName, isRadarEnabled ? RadarProductStatus.NoDataSent : RadarProductStatus.Disabled);

        /// <summary>
        /// Each call creates a new instance, so its attempt counter starts at 0. If the settings
        /// api cannot be built, the connection already created is disposed and the instance is
        /// dropped.
        /// </summary>
        private static async Task InitializeSettingsApi()
        {
            if (!GroupMembership.IsAdministrator())
            {
                if (!_isAlreadyRun)
                {
                    Log.Info("Run with insufficient privileges, thus any further product main status setting would not be feasible.");
                    _isAlreadyRun = true;
                }
                return;
            }

            _instance = new CosmosApiUtility();
            if (!await TryInitializeCosmosApiUntilReached())
            {
                _instance = null;
                return;
            }

            try
            {
                _instance._settings = new CachingSettingsApi(new SettingsApi(_instance._cosmos), listening: true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Unable to initialize main status settings api. Product status update would not be feasible.");
                _instance._cosmos.Dispose();
                _instance = null;
            }
        }

        /// <summary>
        /// Retries by recursion with a 1 second delay between attempts. Trace: failures 1 to 100
        /// raise the counter from 0 to 100, logging only the first 3. The 101st failure finds the
        /// counter equal to the limit, logs an error and returns false.
        /// </summary>
        private static async Task<bool> TryInitializeCosmosApiUntilReached()
        {
            try
            {
                _instance._cosmos = new CosmosApi(DefaultScope, AssemblyEntries.AssemblyName);
                // Reset value since it requires to be on pair with _cosmos value only if any effort finishes successfully
                _instance._initializeAttemptCounter = 0;
                return true;
            }
            catch (Exception ex)
            {
                if (_instance._initializeAttemptCounter < InitializerAttemptsLimit)
                {
                    if (_instance._initializeAttemptCounter++ < InitializerAttemptsLogLimit)
                    {
                        Log.Debug(ex, "Failed to initialize variable for main status api.");
                    }
                }
                else if (_instance._initializeAttemptCounter == InitializerAttemptsLimit)
                {
                    Log.Error(ex, $"Failed to initialize variable for main status api during {_instance._initializeAttemptCounter} attempts. " +
                                  $"No more attemps will be made.");
                    return false;
                }

                await Task.Delay(CosmosInitInterval);
                return await TryInitializeCosmosApiUntilReached();
            }
        }

        /// <summary>
        /// Any exception from the store is logged under the short setting name and reported as
        /// false instead of being thrown.
        /// </summary>
        private bool SetValue(string settingName, object targetValue)
        {
            try
            {
                _settings.SetValue(settingName, targetValue);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Unable to update {GetShortLogName(settingName)} setting to {targetValue}");
                return false;
            }
            Log.Debug($"Setting {GetShortLogName(settingName)} has been updated to {targetValue}");
            return true;
        }

        /// <summary>
        /// On any exception it returns defaultValue, so a failed read looks the same to callers as
        /// receiving the default.
        /// </summary>
        private T GetValue<T>(string settingName, T defaultValue)
        {
            try
            {
                return _settings.GetValue(settingName, defaultValue);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Unable to get value from {GetShortLogName(settingName)} setting.");
                return defaultValue;
            }
        }

        /// <summary>
        /// Keeps the part after the last dot: status.common.radar.main_status gives main_status.
        /// With no dot, LastIndexOf gives -1 and the whole name is kept; null gives an empty
        /// string.
        /// </summary>
        private static string GetShortLogName(string settingFullName)
        {
            return settingFullName?.Substring(settingFullName.LastIndexOf(".", StringComparison.Ordinal) + 1) ?? string.Empty;
        }

        /// <summary>
        /// Disposes the settings api before the connection it was built on, then nulls both so
        /// TryGetInstance knows it must rebuild.
        /// </summary>
        private void CleanUp()
        {
            (_settings as IDisposable)?.Dispose();
            _settings = null;

            _cosmos?.Dispose();
            _cosmos = null;
        }
    }
}
