/*
 * Models one detected infection read from JSON and prepares its action list for display. Assigning
 * PossibleActions rebuilds each entry with a localized label from application resources, adds a
 * postfix to the entry matching DefaultAction, and shows a shield only for exclude. DefaultAction
 * must therefore be set before the list is assigned. EraseExcludeAction trims that built list, and
 * DeepCopy gives a copy whose actions can change without touching the original.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Holds a malware file infection information reportable to the client
    /// </summary>
    public class Infection
    {
        /// <summary>
        /// Holds the display-ready entries built by the PossibleActions setter, not the raw input.
        /// </summary>
        private List<InfectionActionStr> _possibleActions;

        /// <summary>
        /// Maps an action name, compared case-insensitively, to a resource key and returns the
        /// string found there; e.g. "Delete" and "DELETE" both look up
        /// ScanWizard.ResultActionDelete. The result is null when nothing is found or the resource
        /// is not a string.
        /// </summary>
        public string ConstructDisplayAction(string action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var localizedSuffix = "";

            if (action.ToUpperInvariant() == "NONE")
            {
                localizedSuffix = "ScanWizard.ResultActionNone";
            }
            else if (action.ToUpperInvariant() == "CLEAN")
            {
                localizedSuffix = "ScanWizard.ResultActionClean";
            }
            else if (action.ToUpperInvariant() == "DELETE")
            {
                localizedSuffix = "ScanWizard.ResultActionDelete";
            }
            else if (action.ToUpperInvariant() == "QUARANTINE")
            {
                localizedSuffix = "ScanWizard.ResultActionQuarantine";
            }
            else if (action.ToUpperInvariant() == "EXCLUDE")
            {
                localizedSuffix = "ScanWizard.ResultActionExclude";
            }

            return GetAppResource(localizedSuffix) as string;
        }

        /// <summary>
        /// Resource lookup goes through this virtual method so a derived class can supply strings
        /// without a running WPF Application.
        /// </summary>
        protected virtual object GetAppResource(string resourceId)
        {
            return Application.Current.TryFindResource(resourceId);
        }

        #region JSON properties

        /// <summary>
        /// Default infection action (clean, quarantine, delete, none)
        /// </summary>
        [JsonProperty("default_action")]
        public string DefaultAction { get; set; }

        /// <summary>
        /// Malware name
        /// </summary>
        [JsonProperty("infection_name", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue("")]
        public string InfectionName { get; set; } = string.Empty;

        /// <summary>
        /// Filename
        /// </summary>
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue("")]
        public string InfectionFileName { get; set; } = string.Empty;

        /// <summary>
        /// Unique infection ID value
        /// </summary>
        [JsonProperty("id")]
        public int InfectionId { get; set; }

        /// <summary>
        /// Path to the infected file
        /// </summary>
        [DefaultValue("")]
        [JsonProperty("path", DefaultValueHandling = DefaultValueHandling.Populate)]
        public string InfectionPath { get; set; }

        /// <summary>
        /// Malware type (malware, spyware, riskware)
        /// </summary>
        [JsonProperty("type")]
        public string InfectionType { get; set; }

        #endregion

        /// <summary>
        /// List of actions available in the UI
        /// </summary>
        [JsonProperty("possible_actions")]
        public List<InfectionActionStr> PossibleActions
        {
            get
            {
                return _possibleActions;
            }
            set
            {
                // Labels are fixed at assignment, so changing DefaultAction later does not relabel
                // them. Example: DefaultAction "clean" with actions clean and delete gives clean
                // its localized text plus a space and the postfix, and gives delete only its text.
                // When DefaultAction is "none", no postfix is added. Unlike
                // ConstructDisplayAction, these comparisons are case-sensitive.
                _possibleActions = (from possibleAction in value
                                            let localizedAction = ConstructDisplayAction(possibleAction.Action)
                                            let expandedActionString = DefaultAction == possibleAction.Action
                                                ? (GetAppResource(@"ScanWizard.ExpandedActionPostfix") as string)
                                                : ""
                                            let expandedAction = DefaultAction == possibleAction.Action && DefaultAction != "none"
                                                ? $"{localizedAction} {expandedActionString}"
                                                : localizedAction
                                            select new InfectionActionStr()
                                            {
                                                // Exclude is the only action whose shield is shown;
                                                // Hidden keeps the shield's layout space.
                                                Action = possibleAction.Action,
                                                DisplayAction = expandedAction,
                                                ShieldVisibility = possibleAction.Action == @"exclude" ? Visibility.Visible : Visibility.Hidden
                                            })
                    .ToList();
            }
        }

        /// <summary>
        /// Tells if we displayed this infection as exclusion (i.e. shield was displayed to the user)
        /// </summary>
        public bool IsExcludeMode { get; set; }

        /// <summary>
        /// Removes exclude action as not allowed from multiple infections.
        /// </summary>
        public void EraseExcludeAction()
        {
            // Only the first entry whose Action is exactly "exclude" is removed.
            int index = _possibleActions.FindIndex(it => it.Action == @"exclude");
            if (index >= 0)
            {
                _possibleActions.RemoveAt(index);
            }
        }
        /// <summary>
        /// Returns a copy whose action list and entries are new objects, so erasing actions on it
        /// leaves the original intact.
        /// </summary>
        public Infection DeepCopy()
        {
            // MemberwiseClone already copies every field, including InfectionId and IsExcludeMode.
            var ret = (Infection)MemberwiseClone();
            ret.DefaultAction = DefaultAction;
            ret.InfectionName = InfectionName;
            // A null file name or path becomes an empty string in the copy.
            ret.InfectionFileName = InfectionFileName ?? "";
            ret.InfectionPath = InfectionPath ?? "";
            ret.InfectionType = InfectionType;
            // A null source list still gives the copy an empty, non-null list.
            ret._possibleActions = new List<InfectionActionStr>();
            if (_possibleActions != null)
            {
                foreach (var possibleAction in _possibleActions)
                {
                    ret._possibleActions.Add(possibleAction.DeepCopy());
                }
            }
            return ret;
        }
    }
}
