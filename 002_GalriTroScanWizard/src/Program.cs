using System;
using System.Runtime.CompilerServices;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// The start. Main itself touches no WPF type, so that the context-menu commands run without a
    /// window, also where WPF does not.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var options = new ProgramOptions(args);
            if (options.LaunchReason != LaunchReason.Scan)
            {
                return RunContextMenuCommand(options.LaunchReason, options.RegistrationTimeout, new ClassicContextMenuRegistration(), new PackageRegistration()) ? 0 : 1;
            }
            return RunWizard(options);
        }

        /// <summary>
        /// Each step runs even when one before it failed; the result is false when any failed.
        /// </summary>
        private static bool RunContextMenuCommand(LaunchReason reason, TimeSpan timeout, IClassicContextMenuRegistration classic, IModernContextMenuRegistration modern)
        {
            switch (reason)
            {
                case LaunchReason.InstallContextMenu:
                    return modern.IsSupported() ? modern.Register(timeout) : classic.Register();
                case LaunchReason.UninstallContextMenu:
                    return modern.Unregister(timeout) & classic.Unregister();
                case LaunchReason.EnableModernContextMenu:
                    // Only the classic menu can show where the modern one is not supported.
                    return modern.IsSupported() ? classic.Unregister() & modern.Enable(timeout) : classic.Register();
                case LaunchReason.EnableClassicContextMenu:
                    return modern.Disable() & classic.Register();
                case LaunchReason.DisableContextMenu:
                    return modern.Disable() & classic.Unregister();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Kept out of Main, so that the WPF types load only when the wizard runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunWizard(ProgramOptions options)
        {
            // Options must be set before the window runs InitializeScanningParameters.
            var app = new App { Options = options };
            app.InitializeComponent();
            return app.Run();
        }
    }
}
