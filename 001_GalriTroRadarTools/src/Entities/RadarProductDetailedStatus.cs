namespace GalriTro.RadarTools.Entities
{
    /// <summary>
    /// Step of the run, or the reason it ended, written to status.common.radar.detailed_status.
    /// </summary>
    public enum RadarProductDetailedStatus
    {
        Collecting,
        Checking,
        Sending,
        Ok,
        ErrorTimeout,
        ErrorSoftware,
        ErrorUpdates,
        ErrorOther,
        ErrorSending,
        ErrorSerializing,
        ErrorNoData,
        ErrorEnabling,
        SubscriptionExpired
    }
}
