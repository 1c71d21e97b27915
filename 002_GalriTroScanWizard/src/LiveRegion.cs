using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Sets UIElement as a LiveRegion for automation and provides a method to notify of updates.
    /// </summary>
    /// <remarks>To work accessibility tool should be notified of a change using an automation event, but doing this unconditionally hinders performance considerably.
    /// Even firefox implements update detection only for limited set of controls.
    /// Chrome accessibility tree looks very different from how other desktop applications are structured due to embedded web rendering engine.
    /// Similar behaviors apply to different implementations of ARIA LiveRegions.
    /// </remarks>
    public static class LiveRegion
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Notify that the element has changed.
        /// </summary>        
        /// <param name="element">The instance of the UIElement that marked as a live region using AutomationProperties.LiveSettingProperty.</param>
        public static void NotifyChange(UIElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            if (System.Windows.Automation.Peers.AutomationPeer.ListenerExists(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged))
            {
                AutomationPeer peer = UIElementAutomationPeer.FromElement(element);
                // An element with no peer, such as one never shown, gets no event; this is logged
                // instead of thrown.
                if(peer != null)
                {
                    peer.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
                }
                else
                {
                    _logger.Warn($"Failed to get automation peer for {element.GetType()}");
                }
            }
        }

    }
}
