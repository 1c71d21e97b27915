// Stand-in for the maker's data pipeline client (GalriTro.Api, not served). The real client queues
// data for upload; this one queues each payload as a file in outbox\<topic>\ beside the settings
// file (see LocalStore), named by time and version, holding the payload as it was given.
using System;
using System.IO;
using System.Text;

namespace GalriTro.Api
{
    public enum DatapipelineErrorCode
    {
        DATAPIPELINE_ERR_OK = 0,
        Ok = DATAPIPELINE_ERR_OK,
        FeatureDisabled,
        DATAPIPELINE_ERR_QUEUE_FAILED
    }

    public class DatapipelineApi : IDisposable
    {
        internal const string ApplicationActionsTopic = "application-actions";

        internal static string OutboxFolder => Path.Combine(LocalStore.Folder, "outbox");

        public DatapipelineErrorCode Telemetry(string topic, string version, string data)
        {
            return Queue(topic, version, data);
        }

        public DatapipelineErrorCode ApplicationAction(string eventName)
        {
            return Queue(ApplicationActionsTopic, "v1", eventName);
        }

        private static DatapipelineErrorCode Queue(string topic, string version, string data)
        {
            try
            {
                var folder = Path.Combine(OutboxFolder, topic);
                Directory.CreateDirectory(folder);
                var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Guid.NewGuid():N}-{version}.json";
                File.WriteAllText(Path.Combine(folder, name), data ?? string.Empty, Encoding.UTF8);
                return DatapipelineErrorCode.DATAPIPELINE_ERR_OK;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return DatapipelineErrorCode.DATAPIPELINE_ERR_QUEUE_FAILED;
            }
        }

        public void Dispose()
        {
        }
    }
}
