namespace GalriTro.RadarTools.Entities
{
    /// <summary>
    /// Kind of payload sent to the data pipeline.
    /// </summary>
    public enum OutputDataType
    {
        VM,
        IdentityStandalone
    }
}
