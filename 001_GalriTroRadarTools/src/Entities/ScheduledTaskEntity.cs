using Newtonsoft.Json;

namespace GalriTro.RadarTools.Entities
{
    /// <summary>
    /// One task of the local scheduler, as listed in windows.advanced_scheduler.local_tasks.
    /// </summary>
    public class ScheduledTaskEntity
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; }
    }
}
