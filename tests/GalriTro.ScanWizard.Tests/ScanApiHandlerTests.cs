/*
 * Checks two handlers that sit between the wizard and the scan API. ConnectionHandler's wait
 * follows the connected state reported through its callback. ProductUpdatePreventer answers each
 * update announcement in the settings store with postpone or apply, depending on the last scan
 * event it received.
 */
using System;
using GalriTro.Api;
using GalriTro.ScanWizard.ScanApiHandlers;
using Xunit;

namespace GalriTro.ScanWizard.Tests
{
    public class ScanApiHandlerTests : StoreFixture
    {
        [Fact]
        public void ConnectionWaitFollowsTheScanApisState()
        {
            using (var handler = new ConnectionHandler())
            {
                // Before anything reports a connection, the wait times out and returns false.
                Assert.False(handler.WaitForConnection(TimeSpan.FromMilliseconds(50)));

                // Passing the handler's callback to ScanApi lets a real connection set the state.
                using (new ScanApi(handler.OnConnectionStateChanged))
                {
                    Assert.True(handler.WaitForConnection(TimeSpan.FromSeconds(1)));
                }

                // Reporting false by hand clears the state, so a later wait times out again.
                handler.OnConnectionStateChanged(false);
                Assert.False(handler.WaitForConnection(TimeSpan.FromMilliseconds(50)));
            }
        }

        [Fact]
        public void UpdatesArePostponedDuringAScanAndAppliedAfterIt()
        {
            const string answer = "local.product_update.answer.GalriTro.ScanWizard";
            using (var preventer = new ProductUpdatePreventer())
            {
                preventer.StartListening();

                // Before any scan event has arrived, an announcement is answered with a postpone,
                // which the preventer writes under the answer key for WaitFor to poll.
                Set("local.product_update.announced", DateTime.UtcNow);
                Assert.Equal("\"PostponeWhenPossible\"", WaitFor(answer, "\"PostponeWhenPossible\""));

                // Done marks the scan as over, so the next announcement, made with a later time,
                // is answered ApplyUpdates.
                preventer.OnScanProgress(this, new ScanApiProgressEventArgs(ScanProgressEventType.Done, "{}"));
                Set("local.product_update.announced", DateTime.UtcNow.AddMinutes(1));
                Assert.Equal("\"ApplyUpdates\"", WaitFor(answer, "\"ApplyUpdates\""));

                // A Progress event counts as a scan running again.
                preventer.OnScanProgress(this, new ScanApiProgressEventArgs(ScanProgressEventType.Progress, "{}"));
                Set("local.product_update.announced", DateTime.UtcNow.AddMinutes(2));
                Assert.Equal("\"PostponeWhenPossible\"", WaitFor(answer, "\"PostponeWhenPossible\""));

                // Removal_scan_completed ends the scan just as Done does.
                preventer.OnScanProgress(this, new ScanApiProgressEventArgs(ScanProgressEventType.Removal_scan_completed, "{}"));
                Set("local.product_update.announced", DateTime.UtcNow.AddMinutes(3));
                Assert.Equal("\"ApplyUpdates\"", WaitFor(answer, "\"ApplyUpdates\""));
            }
        }
    }
}
