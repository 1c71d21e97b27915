namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// Describes the type of scanning target. Used to show more specific text for context
    /// menu scans.
    /// </summary>
    public enum TargetType
    {
        /// <summary>
		/// The scan target type is the system scan.
		/// </summary>
        System,

        /// <summary>
		/// The scan target type is a file scan.
		/// </summary>
        File,

        /// <summary>
		/// The scan target type is a non-file scan.
		/// </summary>
        NonFileObject
    }

    /// <summary>
    /// An enumeration for the current scanning phase.
    /// </summary>
    public enum ScanningPhase
    {
        /// <summary>
        /// The initial scan page UI status.
        /// </summary>
        Initial,

        /// <summary>
        /// The memory scanning status.
        /// </summary>
        MemoryScan,

        /// <summary>
        /// The system scanning status.
        /// </summary>
        SystemScan,

        /// <summary>
        /// The file scanning status.
        /// </summary>
        FileScan,

        /// <summary>
        /// The scan has been stopped.
        /// </summary>
        Stopped,

        /// <summary>
        /// The done scan page UI shows.
        /// </summary>
        Done,

        /// <summary>
        /// The next page is being started.
        /// </summary>
        Starting,
    }
}
