/*
 * Builds the end-of-scan summary from the shared scan task data. The title and its colour depend
 * on whether any infections were found, and each condition that holds adds one summary line. The
 * constructor also reports the outcome: it chooses one end event type, creates the event with the
 * report path as its link when there is one, then sends the JSON report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// The scan's summary. It posts the scan's end event with the report as its link and sends
    /// the report; its button closes the application.
    /// </summary>
    public partial class EndPage : Page
    {
        public EndPage(IScanEvent scanEvent)
        {
            InitializeComponent();

            var data = App.Current.ScanTaskData;
            // HarmfulTitle carries a {0} that is replaced directly, so with 3 infections the {0}
            // becomes "3".
            Title = data.InfectionsCount == 0 ? GetString("ScanWizard.NoHarmfulTitle") : GetString("ScanWizard.HarmfulTitle").Replace("{0}", data.InfectionsCount.ToString(CultureInfo.CurrentCulture));
            TitleColor = Application.Current.TryFindResource(data.InfectionsCount == 0 ? "Brush.Success" : "Brush.Danger") as Brush;

            Summary = new List<string>();
            if (data.ScanningStoppedByUser)
                Summary.Add(GetString("ScanWizard.EndStoppedDescription"));
            if (data.IncompleteScan)
                Summary.Add(GetString("ScanWizard.EndIncompleteDescription"));
            if (data.HandlingWasSkipped)
                Summary.Add(GetString("ScanWizard.EndSkippedDescription"));
            if (data.CleaningCleaned > 0)
                Summary.Add(string.Format(CultureInfo.CurrentCulture, GetString("ScanWizard.EndCleanedDescription"), data.CleaningCleaned));
            if (data.CleaningFailed > 0)
                Summary.Add(string.Format(CultureInfo.CurrentCulture, GetString("ScanWizard.EndFailedDescription"), data.CleaningFailed));
            if (data.RebootNeeded)
                Summary.Add(GetString("ScanWizard.EndRebootDescription"));

            // This is set only after Title, TitleColor and Summary are filled, so the bindings
            // read finished values. Summary is a plain List and would not announce later
            // additions.
            DataContext = this;

            var report = new ScanReportProcessor();
            // An empty report path gives a null link, because new Uri throws on an empty string.
            scanEvent.Create(GetEndEventType(data), string.IsNullOrEmpty(report.PathToReport) ? null : new Uri(report.PathToReport));
            report.SendJsonReportToDis();
        }

        public Brush TitleColor { get; }

        public List<string> Summary { get; }

        /// <summary>
        /// The checks run in priority order and the first match decides. A scan the user stopped
        /// reports cancelled even when infections were found, and skipped handling outranks failed
        /// cleaning.
        /// </summary>
        private static string GetEndEventType(ScanningTaskData data)
        {
            if (data.ScanningStoppedByUser)
                return ScanEvent.END_CANCELLED;
            if (data.HandlingWasSkipped)
                return ScanEvent.END_SKIPPED_CLEANING;
            if (data.CleaningFailed > 0)
                return ScanEvent.END_CLEANING_ISSUES;
            if (data.InfectionsCount > 0)
                return ScanEvent.END_INFECTIONS;
            return ScanEvent.END_CLEAN;
        }

        private static string GetString(string id)
        {
            // A missing or non-string resource yields an empty string, so a title or summary line
            // can be blank but never null.
            return Application.Current.TryFindResource(id) as string ?? string.Empty;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
