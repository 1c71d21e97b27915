// Stand-in for the product's scanning engine service (GalriTro.Api, not served). It reports itself
// connected; a scan walks the configuration's targets on a worker thread and finds the files that
// hold the EICAR test string. Targets: the chosen paths (specific_folders); every ready fixed
// drive (full); the running processes, then the startup and temporary folders (smart). Removal
// applies each infection's default action to its file; quarantined files go to quarantine\ and
// reports to reports\ beside the settings file (see LocalStore).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalriTro.Api
{
    public enum ScanApiScanType
    {
        smart,
        CleanMalware = smart,
        full,
        FullScan = full,
        specific_folders,
        CustomScan = specific_folders,
        Files = specific_folders
    }

    public enum ScanApiCleaningAction
    {
        delete,
        rename,
        clean,
        quarantine,
        ask,
        DoNotClean = ask,
        report,
        disable
    }

    public enum ScanProgressEventType
    {
        Progress,
        Infections,
        Done,
        ScanCompleted = Done,
        CleaningProgress,
        Cleaning = CleaningProgress,
        CleaningDone,
        End = CleaningDone,
        Removal_scan_completed = CleaningDone
    }

    public class ScanApiProgressEventArgs : EventArgs
    {
        public ScanApiProgressEventArgs(ScanProgressEventType type, string content)
        {
            Type = type;
            Content = content;
        }

        public ScanProgressEventType Type { get; }

        public string Content { get; }
    }

    public class ScanApiException : Exception
    {
        public ScanApiException(int errorCode, string message, Exception inner = null) : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class ScanApiConfig
    {
        public ScanApiScanType ScanType { get; set; }

        public List<string> PathsToScan { get; set; } = new List<string>();

        public bool HighPriorityScanning { get; set; }

        public bool ScanOnlyKnownFileTypes { get; set; }

        public bool ScanInsideCompressedFiles { get; set; }

        public bool HideExclusionsFromHtmlReport { get; set; }

        public int InfectionCallbackLimit { get; set; }

        public ScanApiCleaningAction AutomaticCleaningAction { get; set; }

        /// <summary>
        /// Extensions separated by commas or semicolons; empty scans every extension.
        /// </summary>
        public string IncludedExtensions { get; set; }

        public string ExcludedExtensions { get; set; }
    }

    public class ScanApi : IDisposable
    {
        internal static readonly string EicarTestString = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        private static readonly string[] PossibleActions = { "delete", "quarantine", "exclude", "none" };

        private readonly object _sync = new object();
        private Thread _worker;
        private volatile bool _abort;
        private JObject _lastReport;

        public ScanApi(Action<bool> connectionStateChanged)
        {
            try
            {
                Directory.CreateDirectory(LocalStore.Folder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ScanApiException(2, "The scanning engine cannot be reached.", ex);
            }
            connectionStateChanged?.Invoke(true);
        }

        public event EventHandler<ScanApiProgressEventArgs> OnProgress;

        public void StartScanning(ScanApiConfig config)
        {
            if (!TryStart(() => Scan(config)))
            {
                Raise(ScanProgressEventType.Done, new JObject { ["infection_count"] = 0, ["scanned_count"] = 0, ["result"] = "NotAllowed" });
            }
        }

        /// <summary>
        /// Ends a running scan or removal as cancelled; false when nothing runs.
        /// </summary>
        public bool AbortScan()
        {
            lock (_sync)
            {
                if (_worker == null)
                {
                    return false;
                }
                _abort = true;
                return true;
            }
        }

        public void RemoveInfections(string json)
        {
            var infections = JArray.Parse(string.IsNullOrEmpty(json) || json == "null" ? "[]" : json);
            if (!TryStart(() => Remove(infections)))
            {
                throw new ScanApiException(3, "The engine is busy.");
            }
        }

        /// <summary>
        /// Records the wizard's own handling (exclusions) in the last scan's report.
        /// </summary>
        public void UpdateRemovalResults(string json)
        {
            lock (_sync)
            {
                if (_lastReport != null)
                {
                    _lastReport["removal_results"] = JArray.Parse(json);
                }
            }
        }

        /// <summary>
        /// Writes the last scan's report, hands its JSON back and returns its path; null when no scan ran.
        /// </summary>
        public string GetScanReports(ref string json)
        {
            string text;
            lock (_sync)
            {
                if (_lastReport == null)
                {
                    return null;
                }
                text = _lastReport.ToString(Formatting.None);
            }
            var folder = Path.Combine(LocalStore.Folder, "reports");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"scan-{DateTime.UtcNow:yyyyMMddHHmmssfff}.json");
            File.WriteAllText(path, text);
            json = text;
            return path;
        }

        private bool TryStart(Action work)
        {
            lock (_sync)
            {
                if (_worker != null)
                {
                    return false;
                }
                _abort = false;
                _worker = new Thread(() =>
                {
                    try
                    {
                        work();
                    }
                    finally
                    {
                        lock (_sync)
                        {
                            _worker = null;
                        }
                    }
                }) { IsBackground = true, Name = "ScanApi" };
                _worker.Start();
                return true;
            }
        }

        private void Scan(ScanApiConfig config)
        {
            var started = DateTime.UtcNow;
            var infections = new JArray();
            var scanned = 0;
            var result = "Ok";
            try
            {
                if (config.ScanType == ScanApiScanType.smart)
                {
                    // The memory part: one entry per running process.
                    foreach (var process in Process.GetProcesses())
                    {
                        if (_abort) break;
                        scanned++;
                        RaiseProgress($"[pid:{process.Id}] {SafeName(process)}", "NonFileObject", scanned, infections.Count, 0);
                    }
                }

                var targets = Targets(config);
                if (config.ScanType == ScanApiScanType.specific_folders && !targets.Any(t => File.Exists(t) || Directory.Exists(t)))
                {
                    result = "Failed";
                }
                var files = targets.SelectMany(Files).Where(file => Wanted(config, file)).ToList();
                var scanType = config.ScanType == ScanApiScanType.specific_folders ? "File" : "System";
                var lastProgress = DateTime.MinValue;
                for (var index = 0; index < files.Count && !_abort; index++)
                {
                    scanned++;
                    if (HoldsTestString(files[index]))
                    {
                        infections.Add(CreateInfection(infections.Count + 1, files[index], config.AutomaticCleaningAction));
                    }
                    if (DateTime.UtcNow - lastProgress > TimeSpan.FromMilliseconds(50) || index == files.Count - 1)
                    {
                        lastProgress = DateTime.UtcNow;
                        RaiseProgress(files[index], scanType, scanned, infections.Count, Math.Min(99, (index + 1) * 100 / files.Count));
                    }
                }

                if (_abort)
                {
                    result = "Cancelled";
                }
                else if (IsAutomatic(config.AutomaticCleaningAction))
                {
                    foreach (var infection in infections)
                    {
                        infection["result"] = Apply(infection) ? "cleaned" : "failed";
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                result = "Failed";
            }

            lock (_sync)
            {
                _lastReport = new JObject
                {
                    ["scan_type"] = config.ScanType.ToString(),
                    ["started"] = started,
                    ["ended"] = DateTime.UtcNow,
                    ["scanned_count"] = scanned,
                    ["result"] = result,
                    ["infections"] = infections
                };
            }
            if (infections.Count > 0)
            {
                Raise(ScanProgressEventType.Infections, infections.Take(Math.Max(1, config.InfectionCallbackLimit > 0 ? config.InfectionCallbackLimit : infections.Count)));
            }
            Raise(ScanProgressEventType.Done, new JObject { ["infection_count"] = infections.Count, ["scanned_count"] = scanned, ["result"] = result });
        }

        private void Remove(JArray infections)
        {
            var handled = infections.Where(infection => (string)infection["default_action"] != "none" && (string)infection["default_action"] != "exclude").ToList();
            int cleaned = 0, failed = 0, processed = 0;
            foreach (var infection in handled)
            {
                if (_abort) break;
                if (Apply(infection)) cleaned++; else failed++;
                processed++;
                Raise(ScanProgressEventType.CleaningProgress, new JObject
                {
                    ["cleaned"] = cleaned,
                    ["failed"] = failed,
                    ["processed"] = processed,
                    ["total"] = handled.Count,
                    ["percent_done"] = processed * 100 / handled.Count
                });
            }
            Raise(ScanProgressEventType.CleaningDone, new JObject { ["reboot_needed"] = false });
        }

        /// <summary>
        /// Applies the infection's default action to its file; false when the action fails.
        /// </summary>
        private static bool Apply(JToken infection)
        {
            var path = (string)infection["path"];
            try
            {
                switch ((string)infection["default_action"])
                {
                    case "delete":
                        File.Delete(path);
                        return true;
                    case "quarantine":
                        var quarantine = Path.Combine(LocalStore.Folder, "quarantine");
                        Directory.CreateDirectory(quarantine);
                        File.Move(path, Path.Combine(quarantine, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(path)));
                        return true;
                    case "rename":
                        File.Move(path, path + ".infected");
                        return true;
                    case "clean":
                        File.WriteAllText(path, File.ReadAllText(path, Encoding.ASCII).Replace(EicarTestString, string.Empty), Encoding.ASCII);
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        private static bool IsAutomatic(ScanApiCleaningAction action)
        {
            return action == ScanApiCleaningAction.delete || action == ScanApiCleaningAction.rename
                   || action == ScanApiCleaningAction.clean || action == ScanApiCleaningAction.quarantine;
        }

        private static JObject CreateInfection(int id, string path, ScanApiCleaningAction action)
        {
            string defaultAction;
            switch (action)
            {
                case ScanApiCleaningAction.delete: defaultAction = "delete"; break;
                case ScanApiCleaningAction.rename: defaultAction = "rename"; break;
                case ScanApiCleaningAction.clean: defaultAction = "clean"; break;
                case ScanApiCleaningAction.report:
                case ScanApiCleaningAction.disable: defaultAction = "none"; break;
                default: defaultAction = "quarantine"; break;
            }
            return new JObject
            {
                ["id"] = id,
                ["default_action"] = defaultAction,
                ["infection_name"] = "EICAR-Test-File",
                ["name"] = Path.GetFileName(path),
                ["path"] = path,
                ["type"] = "malware",
                ["possible_actions"] = new JArray(PossibleActions.Select(possible => new JObject { ["action"] = possible }))
            };
        }

        private static IEnumerable<string> Targets(ScanApiConfig config)
        {
            switch (config.ScanType)
            {
                case ScanApiScanType.specific_folders:
                    return config.PathsToScan ?? new List<string>();
                case ScanApiScanType.full:
                    return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady).Select(drive => drive.RootDirectory.FullName);
                default:
                    return new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Path.GetTempPath() }.Where(folder => !string.IsNullOrEmpty(folder));
            }
        }

        /// <summary>
        /// The files below a target, passing over what cannot be read.
        /// </summary>
        private static IEnumerable<string> Files(string target)
        {
            if (File.Exists(target))
            {
                yield return target;
                yield break;
            }
            var folders = new Stack<string>();
            if (Directory.Exists(target))
            {
                folders.Push(target);
            }
            while (folders.Count > 0)
            {
                var folder = folders.Pop();
                string[] files, subfolders;
                try
                {
                    files = Directory.GetFiles(folder);
                    subfolders = Directory.GetDirectories(folder);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue;
                }
                foreach (var file in files)
                {
                    yield return file;
                }
                foreach (var subfolder in subfolders.Where(sub => (new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) == 0))
                {
                    folders.Push(subfolder);
                }
            }
        }

        private static bool Wanted(ScanApiConfig config, string file)
        {
            var extension = Path.GetExtension(file).TrimStart('.');
            var included = Split(config.IncludedExtensions);
            return (included.Count == 0 || included.Contains(extension)) && !Split(config.ExcludedExtensions).Contains(extension);
        }

        private static HashSet<string> Split(string extensions)
        {
            return new HashSet<string>((extensions ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim().TrimStart('*', '.')), StringComparer.OrdinalIgnoreCase);
        }

        private static bool HoldsTestString(string file)
        {
            try
            {
                var info = new FileInfo(file);
                if (!info.Exists || info.Length > 16 * 1024 * 1024)
                {
                    return false;
                }
                return Encoding.ASCII.GetString(File.ReadAllBytes(file)).Contains(EicarTestString);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string SafeName(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }

        private void RaiseProgress(string fullFilename, string scanType, int total, int infections, int percentage)
        {
            Raise(ScanProgressEventType.Progress, new JObject
            {
                ["full_filename"] = fullFilename,
                ["scan_type"] = scanType,
                ["total_item_count"] = total,
                ["infection_count"] = infections,
                ["percent_done"] = percentage
            });
        }

        private void Raise(ScanProgressEventType type, object content)
        {
            OnProgress?.Invoke(this, new ScanApiProgressEventArgs(type, JsonConvert.SerializeObject(content)));
        }

        public void Dispose()
        {
            AbortScan();
        }
    }
}
