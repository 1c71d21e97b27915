/*
 * Runs one agent pass: it takes a single-instance lock, checks that the module may run, collects
 * endpoint data, serializes it and sends it through the telemetry pipeline, publishing progress as
 * product statuses along the way. Main drives the sequence. Eligibility checks and status writes
 * go through CosmosApiUtility, sending goes through DatapipelineApi, and the up-to-date check and
 * cache save go through DataCacheUtility. Identity data is sent first, and its outcome only
 * changes the final log line. The VM payload decides the reported status and is cached only after
 * the backend accepts it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using Radar.SystemCollector.Entities.Windows.Identity;
using Radar.SystemCollector.Modes.Implementation.Windows;
using Radar.SystemCollector.Windows.Rea.Implementation;
using System.IO;
using GalriTro.Api;
using GalriTro.Logging;
using GalriTro.RadarTools.Entities;
using GalriTro.RadarTools.Utilities;
using GalriTro.Tools;

namespace GalriTro.RadarTools
{
    internal class EntryPoint
    {
        /// <summary>
        /// Main picks the guard id by elevation, so elevated and non-elevated runs are guarded by
        /// separate ids.
        /// </summary>
        private const string AdminRunId = "CE129293-25CA-4CFB-BFBA-F848FB97EAD5";
        private const string UserRunId = "2557B2E6-74DA-46A8-97A6-BBCE78C01759"; // could be Guid.NewGuid().ToString(), but for reading purpose is constant
        private static SingleInstanceGuard _guard;

        private static readonly DebugInfoWriter Debug = new DebugInfoWriter();
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        [STAThread]
        public static async Task Main(string[] args)
        {
            GalriTro.Tools.CrashDump.EnableCrashDumps();
            using (new LoggingScope(Path.Combine("Radar", AssemblyEntries.AssemblyName)))
            {
                using (_guard = new SingleInstanceGuard(GroupMembership.IsAdministrator() ? AdminRunId : UserRunId))
                {
                    // Any command-line argument ends the run silently, before the single-instance
                    // check.
                    if (!AreArgsValid(args: args))
                    {
                        return;
                    }
                    // No other running instance of the application
                    if (!_guard.IsFirstInstance)
                    {
                        Log.Warn("Cannot initialize Elements VM/XM Agent run, since another one is in progress. Exiting...");
                        return;
                    }
                    // Checking eligibility may also enable the module; every refusal marks the
                    // product Disabled.
                    if (!IsRadarEligibleToRun())
                    {
                        Log.Warn("Elements VM/XM Agent is not eligible to run. Exiting...");
                        return;
                    }

                    Log.Info($"Running GalriTro Elements Vulnerability/Exposure Management Agent as {(Environment.Is64BitProcess ? 64 : 32)}-bit process.");

                    Debug.WriteCommandLine(string.Empty);
                    // cleanup is false so the settings connection stays open for the statuses
                    // written later in this run. With the default true, SetMainStatus would
                    // dispose it, and the next TryGetInstance would have to rebuild it.
                    WriteStatuses(RadarProductStatus.Scanning, RadarProductDetailedStatus.Collecting, "busy", cleanup: false);
                    WindowsReaDataCollector endpointData;
                    // A cancellation is reported as a timeout, the two collector-specific
                    // exceptions map to their own detailed statuses, and anything else maps to
                    // ErrorOther. Each of these paths writes an Error status and exits without
                    // sending.
                    try
                    {
                        endpointData = await new ReaMode().Execute(60).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Error("Data collection execution has not completed within allowed time, exiting without sending.");
                        WriteStatuses(RadarProductStatus.Error, RadarProductDetailedStatus.ErrorTimeout, "open");
                        return;
                    }
                    catch (Radar.SystemCollector.CustomExceptions.InstalledSoftwareInfoCollectorException)
                    {
                        Log.Error("Data collection execution has failed on installed software gathering, exiting without sending.");
                        WriteStatuses(RadarProductStatus.Error, RadarProductDetailedStatus.ErrorSoftware, "open");
                        return;
                    }
                    catch (Radar.SystemCollector.CustomExceptions.MissingUpdatesInfoCollectorException)
                    {
                        Log.Error("Data collection execution has failed on missing updates gathering, exiting without sending.");
                        WriteStatuses(RadarProductStatus.Error, RadarProductDetailedStatus.ErrorUpdates, "open");
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Data collection execution has failed, exiting without sending.");
                        WriteStatuses(RadarProductStatus.Error, RadarProductDetailedStatus.ErrorOther, "open");
                        return;
                    }

                    // Only the detailed status changes; the main status stays Scanning until the
                    // VM outcome is known.
                    WriteDetailedStatus(RadarProductDetailedStatus.Checking);

                    // VersionConverter writes System.Version values as strings; both payloads use
                    // these settings.
                    var serializerSettings = new JsonSerializerSettings();
                    serializerSettings.Converters.Add(new VersionConverter());

                    var identityDataPayloadSent = false;

                    // The identity send runs independently of the VM path, so its failure does not
                    // stop the VM send.
                    if (TryGetIdentityPayload(endpointData, serializerSettings, out var identityPayload))
                    {
                        identityDataPayloadSent = SendDataToBackend(identityPayload, OutputDataType.IdentityStandalone);
                    }

                    // If serialization throws or yields the JSON literal null,
                    // TryGetSerializedData has already written the Error status, and the run ends
                    // without the closing log line.
                    if (TryGetSerializedData(endpointData, OutputDataType.VM, serializerSettings, out var vmPayload))
                    {
                        // The new data is compared with the last sent payload. When nothing
                        // relevant has changed, the run reports Ok without sending and leaves the
                        // cache untouched.
                        if (!DataCacheUtility.IsVMDataSendingRequired(endpointData))
                        {
                            Log.Info("Endpoint VM data is up to date and hence does not need to be send, exiting...");
                            WriteStatuses(RadarProductStatus.Ok, RadarProductDetailedStatus.Ok, "open");
                            return;
                        }

                        if (!SendDataToBackend(vmPayload, OutputDataType.VM))
                        {
                            return;
                        }

                        // Ok is written before caching. A failed cache save does not change the
                        // reported status, and the cache only ever holds a payload the backend
                        // accepted.
                        WriteStatuses(RadarProductStatus.Ok, RadarProductDetailedStatus.Ok, "open");
                        DataCacheUtility.SaveCache(vmPayload);
                        Log.Info($"GalriTro Elements Vulnerability/Exposure Management Agent run ended" + (identityDataPayloadSent ? " successfully." : " with Identity standalone data sending failure."));
                    }
                }
            }
        }

        /// <summary>
        /// Valid only with no arguments: null or an empty collection gives true, and any argument
        /// gives false.
        /// </summary>
        private static bool AreArgsValid(IReadOnlyCollection<string> args)
        {
            if (args == null || args.Count <= 0) return true;

            return false;
        }

        /// <summary>
        /// With a null main status and no debug status, only the detailed status is written, and no
        /// cleanup can happen.
        /// </summary>
        private static void WriteDetailedStatus(RadarProductDetailedStatus detailedStatus)
        {
            WriteStatuses(null, detailedStatus, null, false);
        }

        /// <summary>
        /// The debug usage status is written first and does not depend on the settings api, so it
        /// is still recorded when TryGetInstance fails, as in a non-admin run. The detailed status
        /// is written before the main status, and only the main status write can trigger cleanup.
        /// </summary>
        private static void WriteStatuses(RadarProductStatus? mainStatus, RadarProductDetailedStatus detailedStatus, string debugStatus, bool cleanup = true)
        {
            if (!string.IsNullOrEmpty(debugStatus))
            {
                Debug.WriteUsageStatus(debugStatus);
            }

            if (!CosmosApiUtility.TryGetInstance(out var cosmosApiUtility))
            {
                Log.Warn($"Unable to update main status to {mainStatus}, since main status settings api has not been initialized succesfully.");
                return;
            }

            cosmosApiUtility.SetDetailedStatus(detailedStatus);

            if (mainStatus != null)
            {
                cosmosApiUtility.SetMainStatus(mainStatus.Value, cleanup);
            }
        }

        /// <summary>
        /// Returns true only when the subscription is valid and either the module is already
        /// enabled or the scheduler is set and writing the enabled flag succeeds. Every false path
        /// that reaches the settings api records a detailed reason and then sets the main status to
        /// Disabled.
        /// </summary>
        private static bool IsRadarEligibleToRun()
        {
            if (!CosmosApiUtility.TryGetInstance(out var settingsUtility))
            {
                Log.Error("Unable to get Elements VM Agent accessibility setting since settings api has not been initialized succesfully, please try again later.");
                return false;
            }
            if (settingsUtility.IsSubscriptionValid())
            {
                if (settingsUtility.IsModuleEnabled)
                {
                    return true;
                }
                if (settingsUtility.IsSchedulerSetProperly())
                {
                    // Reading EnableModule writes the enabled flag and returns whether that write
                    // succeeded.
                    if (settingsUtility.EnableModule)
                    {
                        return true;
                    }

                    Log.Warn("Elements VM Agent either cannot be enabled or is run with insufficient privileges, please try again later.");
                }
                WriteDetailedStatus(RadarProductDetailedStatus.ErrorEnabling);
            }
            else
            {
                WriteDetailedStatus(RadarProductDetailedStatus.SubscriptionExpired);
                Log.Warn("Your subscription is no longer valid. Check your current license expiration date.");
            }

            // With isRadarEnabled false, an unset main status already reads as Disabled, so no
            // write happens in that case; cleanup closes the connection because the run ends here.
            settingsUtility.SetMainStatus(RadarProductStatus.Disabled, true, false);
            return false;
        }

        /// <summary>
        /// Only the VM type touches product statuses: Sending before the send and ErrorSending on
        /// failure. Identity sends are only logged. Topic and version come from
        /// OutputDataHelper.Configurations for the given type, and any result other than Ok counts
        /// as failure.
        /// </summary>
        private static bool SendDataToBackend(string data, OutputDataType type)
        {
            var sendResult = DatapipelineErrorCode.FeatureDisabled;
            Log.Debug($"Endpoint {type} data about to send: {data}");

            if (type == OutputDataType.VM)
            {
                WriteDetailedStatus(RadarProductDetailedStatus.Sending);
            }

            using (var api = new DatapipelineApi())
            {
                var config = OutputDataHelper.Configurations[type];
                sendResult = api.Telemetry(config.Topic, config.Version, data);
                Log.Info($"Result of {type} endpoint data sending via telemetry: {sendResult}");
            }

            if (sendResult != DatapipelineErrorCode.Ok)
            {
                Log.Error($"Unable to send {type} endpoint data successfully.");
                if (type == OutputDataType.VM)
                {
                    WriteStatuses(RadarProductStatus.Error, RadarProductDetailedStatus.ErrorSending, "open");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the identity object from the OS name, the collection info and the identity info.
        /// An ArgumentNullException from its constructor means there is no payload; otherwise the
        /// object is serialized the same way as VM data.
        /// </summary>
        private static bool TryGetIdentityPayload(WindowsReaDataCollector endpointDataCollector, JsonSerializerSettings serializerSettings, out string identityPayload)
        {
            identityPayload = null;
            WindowsIdentityStandaloneInfo identity;
            try
            {
                identity = new WindowsIdentityStandaloneInfo(endpointDataCollector.WindowsOsInfoData?.WinsName, endpointDataCollector.CollectionInfoData, endpointDataCollector.WindowsIdentityInfoData);
            }
            catch (ArgumentNullException ex)
            {
                Log.Error(ex, "Unable to initilize data dedicated for Identity payload.");
                return false;
            }
            return TryGetSerializedData(identity, OutputDataType.IdentityStandalone, serializerSettings, out identityPayload);
        }

        /// <summary>
        /// Returns false when serialization throws or produces the JSON literal null, which is what
        /// a null object serializes to. For VM data only, it also sets ErrorSerializing or
        /// ErrorNoData respectively.
        /// </summary>
        private static bool TryGetSerializedData(Radar.SystemCollector.Common.ICommonWindowsDataCollector collectedData, OutputDataType outputDataType, JsonSerializerSettings serializerSettings, out string payload)
        {
            payload = null;
            try
            {
                payload = JsonConvert.SerializeObject(collectedData, serializerSettings);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Cannot serialize collected {outputDataType} data successfully, hence will not be send.");
                if (outputDataType == OutputDataType.VM)
                {
                    WriteStatuses(RadarProductStatus.Error, RadarProductDetailedStatus.ErrorSerializing, "open");
                }
                return false;
            }

            if (payload != JsonConvert.Null)
            {
                return true;
            }

            Log.Error($"{outputDataType} data collection is empty, hence will not be send.");
            if (outputDataType == OutputDataType.VM)
            {
                WriteStatuses(RadarProductStatus.Error, RadarProductDetailedStatus.ErrorNoData, "open");
            }
            return false;
        }
    }
}
