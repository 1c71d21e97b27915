/*
 * Six launch reasons: a scan, plus five ways to install, uninstall, enable or disable the context
 * menu.
 */
namespace GalriTro.ScanWizard
{
    public enum LaunchReason
    {
        Scan,
        InstallContextMenu,
        UninstallContextMenu,
        EnableModernContextMenu,
        EnableClassicContextMenu,
        DisableContextMenu
    }
}
