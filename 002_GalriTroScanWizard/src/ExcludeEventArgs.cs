using System;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Tells whether the exclusion step succeeded.
    /// </summary>
    public class ExcludeEventArgs : EventArgs
    {
        public bool Result { get; set; }
    }
}
