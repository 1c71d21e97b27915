using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NLog;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// The elevated half of the exclusion step (/AppExclusions): merges the apps listed in a file
    /// into the exclusions table setting. Touches no WPF type.
    /// </summary>
    public static class ExclusionMerge
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string _globalExclusionsTableSetting = "windows.scanning_exclusions.global_exclusions";
        private const string _excludedByAdminTableSetting = "windows.scanning_exclusions.excluded_paths_by_admin";

        /// <summary>
        /// Returns the exit code: 0 when merged, 1 on any failure.
        /// </summary>
        public static int Run(string exclusionsFile)
        {
            try
            {
                var added = JsonConvert.DeserializeObject<List<ExcludedApp>>(File.ReadAllText(exclusionsFile)) ?? new List<ExcludedApp>();

                using (var cosmosApi = new Api.CosmosApi(Api.CosmosScope.System, "ScanWizard"))
                {
                    // The same table that ScanningPageViewModel checks for the Locked flag: the
                    // preferred one once it holds exclusions, else the legacy one.
                    var preferred = cosmosApi.GetJson(_globalExclusionsTableSetting);
                    var table = preferred != null && preferred.Length > 2 ? _globalExclusionsTableSetting : _excludedByAdminTableSetting;
                    var current = cosmosApi.GetJson(table);
                    var apps = string.IsNullOrEmpty(current) ? new List<ExcludedApp>() : JsonConvert.DeserializeObject<List<ExcludedApp>>(current) ?? new List<ExcludedApp>();

                    foreach (var app in added.Where(app => !apps.Contains(app)))
                    {
                        apps.Add(app);
                    }

                    new Api.SettingsApi(cosmosApi).SetValue(table, apps);
                    _logger.Info($"{apps.Count} exclusions in {table}");
                }
                return 0;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Cannot merge exclusions from " + exclusionsFile);
                return 1;
            }
        }
    }
}
