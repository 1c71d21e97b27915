using System;
using NLog;
using GalriTro.Api;
using GalriTro.OneClient.Api.Reports;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Posts one monitor event per scan: START creates it and every later type updates that same
    /// event, so a scan produces a single event entry.
    /// </summary>
    public class ScanEvent : IScanEvent
    {
        public static readonly string START = @"compsec.on_demand_scan.started";

        public static readonly string END_INFECTIONS = @"compsec.on_demand_scan.ended_infections";

        public static readonly string END_CLEANING_ISSUES = @"compsec.on_demand_scan.cleaning_issues";

        public static readonly string END_CLEAN = @"compsec.on_demand_scan.ended_clean";

        public static readonly string END_CANCELLED = @"compsec.on_demand_scan.cancelled";

        public static readonly string END_SKIPPED_CLEANING = @"compsec.on_demand_scan.skipped_clean";

        public static readonly string COULD_NOT_START = @"compsec.on_demand_scan.could_not_start";

        /// <summary>
        /// -1 means no start event is open; reset after the first update so only one end event
        /// lands on the start entry.
        /// </summary>
        private long _eventId = -1;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null or empty eventType is ignored. A non-START type sent before any START, or a second
        /// end type after the first, updates id -1.
        /// </summary>
        public void Create(string eventType, Uri reportUrl = null)
        {
            if (!string.IsNullOrEmpty(eventType))
            {
                // The importance follows from the type alone: clean end is NOTICE, the three
                // problem endings are WARNING, and everything else, including START and cancel, is
                // INFORMATION.
                var ev = CreateFsEvent(eventType, GetImportanceFromType(eventType),
                    EventCategory.CATEGORY_FS_SCANNING);

                if (reportUrl != null)
                {
                    try
                    {
                        var uri = reportUrl.ToString();
                        var action = new EventAction(EventActionType.ACTION_OPEN_URL, EventActionFlags.NONE, uri,
                            string.Empty);
                        ev.Action = action;
                    }
                    catch (UriFormatException e)
                    {
                        // Event can do without file - Event can still be created. At most we don't have the link to detailed report.
                        _logger.Error("Event report filename not a valid URI: " + e.Message);
                    }
                }

                try
                {
                    // START is compared by reference-free string equality, so any string with the
                    // same text counts as the start event.
                    if (eventType == START)
                    {
                        // Save start event ID to allow us to update it later (no additional monitor events should be created)
                        _eventId = ev.Create();
                    }
                    else
                    {
                        // Reopen the start event and update it with current timestamp and the sping counters
                        ev.Update(_eventId);

                        // Cleanup only one event update alows
                        _eventId = -1;
                    }
                }
                catch (EventException e)
                {
                    // Probably happened e.g. when UI tries to post multiple end events on cancel and still scanning due to some race condition. 
                    // Again not a real disaster as monitor will be just a bit inaccurate.
                    _logger.Warn("Event operation failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Virtual so a subclass can supply its own FsEvent instead of constructing one.
        /// </summary>
        protected virtual FsEvent CreateFsEvent(string eventType, EventImportance importance, EventCategory category)
        {
            return new FsEvent(eventType, importance, category);
        }

        private static EventImportance GetImportanceFromType(string eventType)
        {
            if (eventType == END_CLEAN)
            {
                return EventImportance.NOTICE;
            }
            else if (eventType == END_INFECTIONS || eventType == END_SKIPPED_CLEANING ||
                     eventType == END_CLEANING_ISSUES)
            {
                return EventImportance.WARNING;
            }

            return EventImportance.INFORMATION;
        }
    }
}
