/*
 * Draws a filled pie wedge as a WPF shape. Each geometric input is a double dependency property
 * marked AffectsRender, so changing any of them redraws the shape. DefiningGeometry builds a
 * closed figure: a line from the centre to the start point on the circle, then a clockwise arc to
 * the end point. A change to Angle also raises OnSectorAngleChanged with the new angle and the
 * current rotation.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// A pie sector around (CentreX, CentreY): it starts Rotation degrees clockwise from the top
    /// and spans Angle degrees clockwise.
    /// </summary>
    public class Sector : Shape
    {
        public static readonly DependencyProperty CentreXProperty = Register(nameof(CentreX));
        public static readonly DependencyProperty CentreYProperty = Register(nameof(CentreY));
        public static readonly DependencyProperty RadiusProperty = Register(nameof(Radius));
        public static readonly DependencyProperty RotationProperty = Register(nameof(Rotation));
        /// <summary>
        /// This property is registered on its own only to attach OnAngleChanged. Its default and
        /// render option match the shared Register helper.
        /// </summary>
        public static readonly DependencyProperty AngleProperty = DependencyProperty.Register(nameof(Angle), typeof(double), typeof(Sector),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnAngleChanged));

        public event EventHandler<AngleChangedEventArgs> OnSectorAngleChanged;

        public double CentreX
        {
            get { return (double)GetValue(CentreXProperty); }
            set { SetValue(CentreXProperty, value); }
        }

        public double CentreY
        {
            get { return (double)GetValue(CentreYProperty); }
            set { SetValue(CentreYProperty, value); }
        }

        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        public double Rotation
        {
            get { return (double)GetValue(RotationProperty); }
            set { SetValue(RotationProperty, value); }
        }

        public double Angle
        {
            get { return (double)GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                var centre = new Point(CentreX, CentreY);
                // A whole turn cannot be drawn as one arc, so it stops just short of it.
                var angle = Math.Min(Angle, 359.999);
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    // The figure is filled and closed, so the end of the arc joins back to the
                    // centre.
                    context.BeginFigure(centre, true, true);
                    context.LineTo(PointAt(Rotation), true, false);
                    // The large-arc flag is needed past 180 degrees, because two arcs join the
                    // same end points and only this flag picks the longer one. For example,
                    // Rotation 0 and Angle 90 with radius 10 around (50,50) run from (50,40) to
                    // (60,50).
                    context.ArcTo(PointAt(Rotation + angle), new Size(Radius, Radius), 0, angle > 180, SweepDirection.Clockwise, true, false);
                }
                // Freezing makes the geometry read-only, so WPF does not track it for changes.
                geometry.Freeze();
                return geometry;
            }
        }

        private Point PointAt(double degrees)
        {
            var radians = degrees * Math.PI / 180.0;
            // Using Sin for x and minus Cos for y puts zero degrees at the top and makes angles
            // grow clockwise in screen coordinates, where y points down.
            return new Point(CentreX + Radius * Math.Sin(radians), CentreY - Radius * Math.Cos(radians));
        }

        private static DependencyProperty Register(string name)
        {
            return DependencyProperty.Register(name, typeof(double), typeof(Sector), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        }

        private static void OnAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sector = (Sector)d;
            // Rotation is read when Angle changes, so a rotation set afterwards reaches listeners
            // only with the next angle change.
            sector.OnSectorAngleChanged?.Invoke(sector, new AngleChangedEventArgs { Angle = (double)e.NewValue, Rotation = sector.Rotation });
        }
    }
}
