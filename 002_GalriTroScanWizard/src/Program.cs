using System;
using System.Runtime.CompilerServices;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// The start. Main itself touches no WPF type, so that what runs without a window can run
    /// where WPF does not.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var options = new ProgramOptions(args);
            return RunWizard(options);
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
