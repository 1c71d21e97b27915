/*
 * Creates scan events through ScanEvent and reads back the events.json file it writes into the
 * test folder. START is written first with INFORMATION importance. The first end type after it
 * replaces that same entry, taking the end type's importance and an action URI. Later end types
 * leave the entry unchanged.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriTro.ScanWizard.Tests
{
    public class ScanEventTests : StoreFixture
    {
        /// <summary>
        /// Reread from disk on every access, so each use sees the latest file contents.
        /// </summary>
        private JArray Events => JArray.Parse(File.ReadAllText(Path.Combine(Folder, "events.json")));

        [Theory]
        [InlineData("compsec.on_demand_scan.ended_clean", "NOTICE")]
        [InlineData("compsec.on_demand_scan.cleaning_issues", "WARNING")]
        [InlineData("compsec.on_demand_scan.cancelled", "INFORMATION")]
        public void EndUpdatesTheStartEventWithTheImportanceOfItsType(string endType, string importance)
        {
            var scanEvent = new ScanEvent();
            scanEvent.Create(ScanEvent.START);
            Assert.Equal("INFORMATION", (string)Events[0]["Importance"]);

            scanEvent.Create(endType, new Uri(Path.Combine(Folder, "report.json")));

            // Single confirms the end updated the start entry instead of adding a second one.
            var entry = (JObject)Assert.Single(Events);
            Assert.Equal(endType, (string)entry["Type"]);
            Assert.Equal(importance, (string)entry["Importance"]);
            Assert.Equal(new Uri(Path.Combine(Folder, "report.json")).ToString(), (string)entry["Action"]["Uri"]);
        }

        [Fact]
        public void OnlyOneEndLandsOnTheStartEvent()
        {
            var scanEvent = new ScanEvent();
            scanEvent.Create(ScanEvent.START);
            scanEvent.Create(ScanEvent.END_INFECTIONS);

            // A second end after END_INFECTIONS does not replace the type already stored.
            scanEvent.Create(ScanEvent.END_CANCELLED);

            Assert.Equal(ScanEvent.END_INFECTIONS, (string)Assert.Single(Events)["Type"]);
        }
    }
}
