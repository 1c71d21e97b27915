namespace GalriTro.RadarTools.Entities
{
    /// <summary>
    /// Main product status of the agent, written to status.common.radar.main_status.
    /// </summary>
    public enum RadarProductStatus
    {
        Scanning,
        Ok,
        Error,
        Disabled,
        NoDataSent
    }
}
