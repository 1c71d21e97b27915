/*
 * Event data carrying an angle and a rotation value, both doubles.
 */
using System;

namespace GalriTro.ScanWizard
{

    public class AngleChangedEventArgs : EventArgs
    {
        public double Angle { get; set; }
        public double Rotation { get; set; }
    }
}
