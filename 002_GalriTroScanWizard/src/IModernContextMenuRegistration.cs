using System;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Interface for registering, unregistering, enabling, and disabling the modern context menu.
    /// </summary>
    public interface IModernContextMenuRegistration
    {
        /// <summary>
        /// Checks if the modern context menu is supported.
        /// </summary>
        /// <returns>Returns true if the modern context menu is supported, otherwise false.</returns>
        bool IsSupported();

        /// <summary>
        /// Registers the modern context menu.
        /// </summary>
        /// <param name="timeout">The amount of time to wait for a response from GartaNix server.</param>
        /// <returns>Returns true if the registration is successful, otherwise false.</returns>
        bool Register(TimeSpan timeout);

        /// <summary>
        /// Unregisters the modern context menu.
        /// </summary>
        /// <param name="timeout">The amount of time to wait for a response from GartaNix server.</param>
        /// <returns>Returns true if the unregistration is successful, otherwise false.</returns>
        bool Unregister(TimeSpan timeout);

        /// <summary>
        /// Enables the modern context menu.
        /// </summary>
        /// <param name="timeout">The amount of time to wait for a response from GartaNix server.</param>
        /// <returns>Returns true if the context menu is enabled successfully, otherwise false.</returns>
        bool Enable(TimeSpan timeout);

        /// <summary>
        /// Uninstalls GartaNix modern context menu if installed.
        /// </summary>
        /// <returns>Returns true if uninstallation is successful; otherwise, false.</returns>
        bool Disable();
    }
}
