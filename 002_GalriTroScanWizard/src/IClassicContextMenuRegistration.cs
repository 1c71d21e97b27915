namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Interface for registering and unregistering the classic context menu.
    /// </summary>
    public interface IClassicContextMenuRegistration
    {
        /// <summary>
        /// Registers the classic context menu.
        /// </summary>
        /// <returns>Returns true if registration is successful, otherwise false.</returns>
        bool Register();

        /// <summary>
        /// Unregisters the classic context menu.
        /// </summary>
        /// <returns>Returns true if unregistration is successful, otherwise false.</returns>
        bool Unregister();
    }
}
