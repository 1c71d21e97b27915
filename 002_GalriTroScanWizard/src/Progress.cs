using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Represents cleaning process end
    /// </summary>
    public class CleanEnd
    {
        #region JSON properties
        /// <summary>
        /// Boolean value indicating if restart of system is needed to complete infection cleaning process
        /// </summary>
        [JsonProperty("reboot_needed")]
        public bool RebootNeeded { get; set; }
        #endregion
    }

    /// <summary>
    /// Reports cleaning process progress
    /// </summary>
    public class CleanProgress
    {
        #region JSON properties

        /// <summary>
        /// Counter of cleaned infections in current progress
        /// </summary>
        [JsonProperty("cleaned")]
        public int Cleaned { get; set; }

        /// <summary>
        /// Counter of failed infections in current progress
        /// </summary>
        [JsonProperty("failed")]
        public int Failed { get; set; }

        /// <summary>
        /// Total cleaning progress
        /// </summary>
        [JsonProperty("percent_done")]
        public int Percentage { get; set; }

        /// <summary>
        /// Counter of all infections which had been processed
        /// </summary>
        [JsonProperty("processed")]
        public int Processed { get; set; }

        /// <summary>
        /// Counter of all infections which should be processed
        /// </summary>
        [JsonProperty("total")]
        public int Total { get; set; }

        #endregion
    }

    /// <summary>
    /// Reports scanning progress (the engine's Progress message)
    /// </summary>
    public class ScanProgress
    {
        #region JSON properties

        /// <summary>
        /// Object being scanned: a file path, or "[pid:N] name" for a process; "..." when unknown
        /// </summary>
        [JsonProperty("full_filename")]
        public string FullFilename { get; set; }

        /// <summary>
        /// Kind of the object being scanned
        /// </summary>
        [JsonProperty("scan_type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public View.TargetType ScanType { get; set; }

        /// <summary>
        /// Counter of all items scanned so far
        /// </summary>
        [JsonProperty("total_item_count")]
        public int TotalItemCount { get; set; }

        /// <summary>
        /// Counter of infections found so far
        /// </summary>
        [JsonProperty("infection_count")]
        public int InfectionCount { get; set; }

        /// <summary>
        /// Total scanning progress
        /// </summary>
        [JsonProperty("percent_done")]
        public int Percentage { get; set; }

        #endregion
    }

    /// <summary>
    /// How a scan ended
    /// </summary>
    public enum ScanResult
    {
        Ok,
        Cancelled,
        NotAllowed,
        Failed
    }

    /// <summary>
    /// Represents scanning process end (the engine's Done message)
    /// </summary>
    public class ScanDone
    {
        #region JSON properties

        /// <summary>
        /// Counter of infections found
        /// </summary>
        [JsonProperty("infection_count")]
        public int InfectionCount { get; set; }

        /// <summary>
        /// Counter of all items scanned
        /// </summary>
        [JsonProperty("scanned_count")]
        public int ScannedCount { get; set; }

        /// <summary>
        /// How the scan ended
        /// </summary>
        [JsonProperty("result")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ScanResult Result { get; set; }

        #endregion
    }

    /// <summary>
    /// Event argument class for progress progress updates
    /// </summary>
    public class ScanningProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Current scanning percentage value
        /// </summary>
        public uint Percentage { get; set; }

        /// <summary>
        /// Are there infections already
        /// </summary>
        public bool Infections { get; set; }
    }

    /// <summary>
    /// Event argument class on change of cleaning progress
    /// </summary>
    public class CleaningProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Current cleaning percentage value
        /// </summary>
        public uint Percentage { get; set; }
    }

    /// <summary>
    /// Event argument class on change of stopped flag
    /// </summary>
    public class ScanningStoppedEventArgs : EventArgs
    {
        /// <summary>
        /// Current stop status of the scan task
        /// </summary>
        public bool Stopped { get; set; }
    }

    /// <summary>
    /// Holds the data about the scan task
    /// </summary>
    public class ScanningTaskData
    {
        private uint _scanningPercentage = 0;

        private uint _cleaningPercentage = 0;

        private CleanProgress _cleaningProgress;

        private bool _scanningStopped = false;

        /// <summary>
        /// True when at least one infection has a default action other than exclude or none. Throws
        /// if Infections is null.
        /// </summary>
        public bool IsCleaningNeeded()
        {
            var infectionsWithoutIgnoredFiles = Infections.Where(c => c.DefaultAction != EXCLUDE_ACTION && c.DefaultAction != "none").ToList();

            return infectionsWithoutIgnoredFiles.Count > 0;
        }

        /// <summary>
        /// Setting every default to "none" makes IsCleaningNeeded false afterwards.
        /// </summary>
        public void MarkAllSkipped()
        {
            foreach (var infection in Infections)
            {
                infection.DefaultAction = "none";
            }
        }

        private const string EXCLUDE_ACTION = "exclude";

        /// <summary>
        /// Static: it works on the App's shared scan data, not on this instance.
        /// </summary>
        public static void EraseExcludeActions()
        {
            var app = App.Current;
            var infections = app.ScanTaskData.Infections;
            foreach (var infection in infections)
            {
                infection.EraseExcludeAction();
            }
        }

        /// <summary>
        /// Moves exclude choices out of Infections. Each one is copied into Exclusions, then its
        /// default in Infections is set to "none", so cleaning skips it. Exclusions stays null, not
        /// empty, when nothing is excluded.
        /// </summary>
        public void PrepareExclusions()
        {
            Exclusions = null;
            var excludedInfectionsList = new List<Infection>();
            foreach(var infection in Infections)
            {
                if(infection.DefaultAction == EXCLUDE_ACTION)
                {
                    // The copy is taken before the reset, so Exclusions keeps "exclude" as its
                    // default action.
                    excludedInfectionsList.Add(infection.DeepCopy());
                    infection.DefaultAction = "none";
                }
            }
            // We don't reserve space for exclusions when looping through infections as the buld dataset will be
            // small.
            if(excludedInfectionsList.Count > 0)
            {
                Exclusions = excludedInfectionsList;
            }
        }

        #region Non-JSON properties

        /// <summary>
        /// Percentage of scanning progress
        /// </summary>
        public uint ScanningPercentage
        {
            get { return _scanningPercentage; }
            // Every assignment raises ProgressChanged, even when the value is unchanged. Handlers
            // run on the caller's thread.
            set
            {
                _scanningPercentage = value;

                ProgressChanged?.Invoke(this,
                                        new ScanningProgressEventArgs()
                                        {
                                            Percentage = value,
                                            Infections = InfectionsCount != 0
                                        }
                                        );
            }
        }

        /// <summary>
        /// Percentage of cleaning progress
        /// </summary>
        public uint CleaningPercentage
        {
            get { return _cleaningPercentage; }
            // Raises CleaningChanged on every assignment, like ScanningPercentage.
            set
            {
                _cleaningPercentage = value;

                CleaningChanged?.Invoke(this,
                                        new CleaningProgressEventArgs()
                                        {
                                            Percentage = value
                                        }
                                        );
            }
        }

        /// <summary>
        /// Total files to be scanned
        /// </summary>
        public uint TotalFileCount { get; set; }

        /// <summary>
        /// How many infections were found
        /// </summary>
        public uint InfectionsCount { get; set; }

        /// <summary>
        /// Percentage of the scan or cleaning (what ever is highest value) in display string format
        /// </summary>
        public string DisplayPercentageStr { get; set; }

        /// <summary>
        /// File name and PID of current scanning process in display string format
        /// </summary>
        public string CurrentFileNameAndPIDStr { get; set; }

        /// <summary>
        /// List of detected infections
        /// </summary>
        public List<Infection> Infections { get; set; }

        /// <summary>
        /// List of excluded infections
        /// </summary>
        public List<Infection> Exclusions { get; private set; }


        /// <summary>
        /// Cleaning progress
        /// </summary>
        public CleanProgress CleaningProgress
        {
            get { return _cleaningProgress; }
            // Assigning a progress object also refreshes the uint counters. Assigning null throws.
            set
            {
                _cleaningProgress = value;
                UpdateCleaningCountersFromProgress();
            }
        }

        /// <summary>
        /// The result of cleaning process
        /// </summary>
        public CleanEnd CleaningResult { get; set; }

        /// <summary>
        /// Percentage of cleaning in display string format
        /// </summary>
        public string CleaningPercentageStr { get; set; }

        /// <summary>>
        /// How many processed infections were cleaned successfully
        /// </summary>
        public uint CleaningCleaned { get; set; }

        /// <summary>
        /// How many processed infections were failed to clean
        /// </summary>
        public uint CleaningFailed { get; set; }

        /// <summary>
        /// How many infections were cleaned all together
        /// </summary>
        public uint CleaningProcessed { get; set; }

        /// <summary>
        /// How many infections were found to be cleaned in all together
        /// </summary>
        public uint CleaningTotal { get; set; }

        /// <summary>
        /// Is restart needed after scanning
        /// </summary>
        public bool RebootNeeded { get; set; }

        /// <summary>
        /// Infection handling was skipped
        /// </summary>
        public bool HandlingWasSkipped { get; set; }

        /// <summary>
        /// Clean progress data conversion to uint
        /// </summary>
        public void UpdateCleaningCountersFromProgress()
        {
            CleaningCleaned = Convert.ToUInt32(CleaningProgress.Cleaned);
            CleaningFailed = Convert.ToUInt32(CleaningProgress.Failed);
            CleaningProcessed = Convert.ToUInt32(CleaningProgress.Processed);
            CleaningTotal = Convert.ToUInt32(CleaningProgress.Total);
        }

        /// <summary>
        /// Is scanning stopped by user
        /// </summary>
        public bool ScanningStoppedByUser
        {
            get { return _scanningStopped; }
            // Raises ScanningStopped on every set, including setting false again.
            set
            {
                _scanningStopped = value;

                ScanningStopped?.Invoke(this,
                                        new ScanningStoppedEventArgs()
                                        {
                                            Stopped = value
                                        }
                                        );

            }
        }

        /// <summary>
        /// Cleaning was not completed successfully
        /// </summary>
        public bool IncompleteClean { get; set; }

        /// <summary>
        /// Scanning was not completed successfully
        /// </summary>
        public bool IncompleteScan { get; set; }
        #endregion

        #region Events

        /// <summary>
        /// Delegate to notify progress of scanning
        /// </summary>
        public EventHandler<ScanningProgressEventArgs> ProgressChanged { get; set; }

        /// <summary>
        /// Delegate to notify progress of cleaning
        /// </summary>
        public EventHandler<CleaningProgressEventArgs> CleaningChanged { get; set; }

        /// <summary>
        /// Delegate to notify if scanning was stopped
        /// </summary>
        public EventHandler<ScanningStoppedEventArgs> ScanningStopped { get; set; }

        #endregion
    }
}
