/*
 * Fetches the scan report once at construction, keeping the returned report path and the JSON
 * text. It later uploads that JSON through the data pipeline when the application enables it.
 */
using NLog;
using GalriTro.Api;

namespace GalriTro.ScanWizard
{
    public class ScanReportProcessor
    {
        public string PathToReport { get; }

        private readonly string _jsonReport = "";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ScanReportProcessor()
        {
            // GetScanReports returns the path and fills the JSON through the ref argument, which a
            // readonly field permits only inside the constructor.
            PathToReport = ((App)System.Windows.Application.Current).ScanAPI.GetScanReports(ref _jsonReport);
        }

        public void SendJsonReportToDis()
        {
            // Empty or whitespace JSON is logged and never sent.
            if (string.IsNullOrWhiteSpace(_jsonReport))
            {
                _logger.Error("Report to DIS is empty");
                return;
            }

            if (((App)System.Windows.Application.Current).SendReportToDataPipeline)
            {
                _logger.Info("Preparing to upload scanning report to DIS...");
                _logger.Debug("Report to be sent: " + _jsonReport);

                // The pipeline client is disposed on every path out of this block, whether the
                // upload succeeds or fails.
                using (var datapipeline = new DatapipelineApi())
                {
                    var ret = datapipeline.Telemetry("av-scan-report", "av-scan-report-v1", _jsonReport);
                    if (ret == DatapipelineErrorCode.DATAPIPELINE_ERR_OK)
                    {
                        _logger.Info("Scanning report is uploaded to DIS");
                        return;
                    }

                    _logger.Error($"Failed to upload scanning report to DIS. Error {ret}");
                }
            }
            else
            {
                _logger.Info("Uploading of scanning report is disabled or not configured");
            }
        }

    }

    /// <summary>
    /// Lowercase names of the infection types.
    /// </summary>
    internal static class SpApiInfectionTypes
    {
        public static string Malware { get; } = "malware";

        public static string Spyware { get; } = "spyware";

        public static string Riskware { get; } = "riskware";
    }
}
