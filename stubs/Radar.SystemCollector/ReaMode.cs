// Stand-in for the maker's endpoint data collector (Radar.SystemCollector, not served): collects
// from this machine. Installed software comes from the registry's Uninstall keys (local machine
// and current user), missing updates from the subkeys of
// HKEY_LOCAL_MACHINE\SOFTWARE\JalviBex_Stubs\MissingUpdates (key name = update id, value Title),
// listening ports from the live TCP listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;
using Radar.SystemCollector.Common;
using Radar.SystemCollector.CustomExceptions;
using Radar.SystemCollector.Entities.Windows;
using Radar.SystemCollector.Windows.Rea.Implementation;

namespace Radar.SystemCollector.Windows.Rea.Implementation
{
    /// <summary>
    /// The VM payload: everything one collection found.
    /// </summary>
    public class WindowsReaDataCollector : ICommonWindowsDataCollector
    {
        public WindowsOsInfo WindowsOsInfoData { get; set; }

        public CollectionInfo CollectionInfoData { get; set; }

        public WindowsIdentityInfo WindowsIdentityInfoData { get; set; }

        public List<InstalledSoftwareInfo> WindowsInstalledSoftwareInfoData { get; set; } = new List<InstalledSoftwareInfo>();

        public List<MissingUpdateInfo> WindowsMissingUpdatesInfoData { get; set; } = new List<MissingUpdateInfo>();

        public PortsInfo PortsInfoData { get; set; } = new PortsInfo();
    }
}

namespace Radar.SystemCollector.Modes.Implementation.Windows
{
    public class ReaMode
    {
        internal const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        internal const string MissingUpdatesKeyPath = @"SOFTWARE\JalviBex_Stubs\MissingUpdates";

        /// <summary>
        /// Collects on a worker thread; past the timeout the task ends with OperationCanceledException.
        /// </summary>
        public async Task<WindowsReaDataCollector> Execute(int timeoutSeconds)
        {
            var collection = Task.Run(() => Collect());
            if (await Task.WhenAny(collection, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))).ConfigureAwait(false) != collection)
            {
                throw new OperationCanceledException($"Collection did not complete within {timeoutSeconds} seconds.");
            }
            return await collection.ConfigureAwait(false);
        }

        private static WindowsReaDataCollector Collect()
        {
            var start = DateTime.UtcNow;
            var data = new WindowsReaDataCollector
            {
                WindowsOsInfoData = new WindowsOsInfo { WinsName = Environment.MachineName, OsVersion = Environment.OSVersion.VersionString },
                WindowsIdentityInfoData = new WindowsIdentityInfo { MachineName = Environment.MachineName, UserName = Environment.UserName, DomainName = Environment.UserDomainName },
                WindowsInstalledSoftwareInfoData = CollectInstalledSoftware(),
                WindowsMissingUpdatesInfoData = CollectMissingUpdates(),
                PortsInfoData = new PortsInfo { ListeningPorts = CollectListeningPorts() }
            };
            data.CollectionInfoData = new CollectionInfo { StartDateTime = start, EndDateTime = DateTime.UtcNow };
            return data;
        }

        private static List<InstalledSoftwareInfo> CollectInstalledSoftware()
        {
            try
            {
                var software = new List<InstalledSoftwareInfo>();
                foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    using (var uninstall = hive.OpenSubKey(UninstallKeyPath))
                    {
                        if (uninstall == null)
                        {
                            continue;
                        }
                        foreach (var entry in uninstall.GetSubKeyNames())
                        {
                            using (var key = uninstall.OpenSubKey(entry))
                            {
                                software.Add(new InstalledSoftwareInfo
                                {
                                    Entry = entry,
                                    DisplayName = key?.GetValue("DisplayName") as string,
                                    DisplayVersion = key?.GetValue("DisplayVersion") as string,
                                    Publisher = key?.GetValue("Publisher") as string
                                });
                            }
                        }
                    }
                }
                return software;
            }
            catch (Exception ex)
            {
                throw new InstalledSoftwareInfoCollectorException("Installed software could not be read.", ex);
            }
        }

        private static List<MissingUpdateInfo> CollectMissingUpdates()
        {
            try
            {
                var updates = new List<MissingUpdateInfo>();
                using (var missing = Registry.LocalMachine.OpenSubKey(MissingUpdatesKeyPath))
                {
                    foreach (var updateId in missing?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var key = missing.OpenSubKey(updateId))
                        {
                            updates.Add(new MissingUpdateInfo { WindowsUpdateInfo = new WindowsUpdateInfo { UpdateId = updateId, Title = key?.GetValue("Title") as string } });
                        }
                    }
                }
                return updates;
            }
            catch (Exception ex)
            {
                throw new MissingUpdatesInfoCollectorException("Missing updates could not be read.", ex);
            }
        }

        private static List<int> CollectListeningPorts()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Select(endpoint => endpoint.Port).Distinct().OrderBy(port => port).ToList();
        }
    }
}
