/*
 * Represents one infection action. Action comes from JSON, while DisplayAction and
 * ShieldVisibility are filled in for the UI; equality and hashing look only at Action.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Serializable type for infection action
    /// </summary>
    public class InfectionActionStr : IEquatable<InfectionActionStr>
    {
        #region JSON properties

        /// <summary>
        /// Action string. Must match constants defined in infection api header file fs_sp_infection_api_defs.h
        /// </summary>
        [JsonProperty("action")]
        public string Action { get; set; }

        #endregion

        #region Non-JSON properties

        public string DisplayAction { get; set; }
        public Visibility ShieldVisibility { get; set; }

        #endregion

        #region IEquatable<T> interface

        public override bool Equals(object obj)
        {
            var other = obj as InfectionActionStr;

            return other != null && Equals(other);
        }

        /// <summary>
        /// Two entries with the same Action are equal even when their display text or shield
        /// visibility differ.
        /// </summary>
        public bool Equals(InfectionActionStr other)
        {
            return Action == other?.Action;
        }

        public override int GetHashCode()
        {
            return Action.GetHashCode();
        }

        #endregion

        /// <summary>
        /// Create a list of InfectionActionStr
        /// </summary>
        /// <param name="commaSeparatedActions">Comma separated action from JSON input</param>
        /// <returns>list of actions</returns>
        public static IReadOnlyCollection<InfectionActionStr> CreateInfectionActionsList(string commaSeparatedActions)
        {
            var ret = new List<InfectionActionStr>();

            if (!string.IsNullOrEmpty(commaSeparatedActions))
            {
                // Splits without trimming, so "clean,delete" gives two entries, while "clean,
                // delete" gives " delete" with a leading space. A null or empty input gives an
                // empty list.
                foreach (var action in commaSeparatedActions.Split(','))
                {
                    ret.Add(new InfectionActionStr()
                    {
                        Action = action
                    });
                }
            }

            return ret;
        }

        /// <summary>
        /// Returning DisplayAction makes controls that show items through ToString display the
        /// localized label.
        /// </summary>
        public override string ToString()
        {
            return DisplayAction;
        }

        public InfectionActionStr DeepCopy()
        {
            // MemberwiseClone already copies all three properties, and strings are immutable, so
            // the reassignments change nothing.
            var ret = (InfectionActionStr)MemberwiseClone();
            ret.Action = Action;
            ret.DisplayAction = DisplayAction;
            return ret;
        }
    }
}
