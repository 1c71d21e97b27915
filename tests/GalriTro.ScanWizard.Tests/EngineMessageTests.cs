/*
 * Scans a temp folder holding one EICAR test file and one clean file through ScanApi, collects
 * every progress event, and reads their JSON content into the wizard's message classes. The
 * infections array from the scan phase is passed unchanged to RemoveInfections, so one test covers
 * the whole path from detection to removal. One ManualResetEventSlim gates both phases and must be
 * reset between them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalriTro.Api;
using GalriTro.ScanWizard.View;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriTro.ScanWizard.Tests
{
    /// <summary>
    /// The wizard's message classes read what the engine sends while a chosen folder is scanned
    /// and its infection removed.
    /// </summary>
    public class EngineMessageTests : StoreFixture
    {
        [Fact]
        public void ScanAndRemovalMessagesReadIntoTheWizardsClasses()
        {
            var target = Directory.CreateDirectory(Path.Combine(Folder, "target")).FullName;
            var infected = Path.Combine(target, "eicar.com");
            // The EICAR pattern gives the engine a known detection with no real malware. Together
            // with clean.txt, the folder holds two items and one infection.
            File.WriteAllText(infected, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
            File.WriteAllText(Path.Combine(target, "clean.txt"), "nothing here");
            var events = new List<ScanApiProgressEventArgs>();
            // This is set by a Done or CleaningDone event and releases the matching wait.
            var done = new ManualResetEventSlim();

            using (var scanApi = new ScanApi(connected => { }))
            {
                scanApi.OnProgress += (sender, e) =>
                {
                    // The handler may run on another thread than the assertions, so additions to
                    // the shared list are locked.
                    lock (events) events.Add(e);
                    if (e.Type == ScanProgressEventType.Done || e.Type == ScanProgressEventType.CleaningDone) done.Set();
                };
                // DoNotClean leaves the file in place, so removal happens only through the
                // explicit call further down.
                scanApi.StartScanning(new ScanApiConfig { ScanType = ScanApiScanType.Files, PathsToScan = new List<string> { target }, AutomaticCleaningAction = ScanApiCleaningAction.DoNotClean });
                Assert.True(done.Wait(10000));

                var progress = JsonConvert.DeserializeObject<ScanProgress>(events.Last(e => e.Type == ScanProgressEventType.Progress).Content);
                Assert.Equal(TargetType.File, progress.ScanType);
                Assert.StartsWith(target, progress.FullFilename);
                Assert.Equal(2, progress.TotalItemCount);
                Assert.Equal(1, progress.InfectionCount);
                // After the first wait, the last event is expected to be the Done message.
                var scanDone = JsonConvert.DeserializeObject<ScanDone>(events.Last().Content);
                Assert.Equal(ScanResult.Ok, scanDone.Result);
                Assert.Equal(1, scanDone.InfectionCount);
                Assert.Equal(2, scanDone.ScannedCount);
                // Exactly one Infections event is expected; each item in its array carries a
                // "path" field.
                var infections = JArray.Parse(events.Single(e => e.Type == ScanProgressEventType.Infections).Content);
                Assert.Equal(infected, (string)infections.Single()["path"]);

                // Done already set the event, so without this reset the next wait would return at
                // once.
                done.Reset();
                scanApi.RemoveInfections(infections.ToString());
                Assert.True(done.Wait(10000));

                var cleaning = JsonConvert.DeserializeObject<CleanProgress>(events.Last(e => e.Type == ScanProgressEventType.Cleaning).Content);
                Assert.Equal(1, cleaning.Cleaned);
                Assert.Equal(100, cleaning.Percentage);
                Assert.False(JsonConvert.DeserializeObject<CleanEnd>(events.Last().Content).RebootNeeded);
                // Successful removal deletes the infected file from disk.
                Assert.False(File.Exists(infected));
            }
        }
    }
}
