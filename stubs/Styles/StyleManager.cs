// Stand-in for the maker's WPF style library (GalriTro.Styles, not served): the colour mode from
// the system's high-contrast and app theme settings, colour helpers, and Styles.xaml's brushes.
using System;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace GalriTro.Styles
{
    public enum ColorMode
    {
        Light,
        Dark,
        HighContrast
    }

    public static class StyleManager
    {
        public static StyleProperties Properties { get; } = new StyleProperties();
    }

    public class StyleProperties
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        public ColorMode ColorMode
        {
            get
            {
                if (SystemParameters.HighContrast)
                {
                    return ColorMode.HighContrast;
                }
                using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
                {
                    return key?.GetValue("AppsUseLightTheme") is int light && light == 0 ? ColorMode.Dark : ColorMode.Light;
                }
            }
        }
    }

    public static class ColorExtensions
    {
        /// <summary>
        /// Moves each channel the given percent of the way to white; white stays white.
        /// </summary>
        public static Color Lighten(this Color color, uint percent)
        {
            return Color.FromArgb(color.A, Toward(color.R, 255, percent), Toward(color.G, 255, percent), Toward(color.B, 255, percent));
        }

        /// <summary>
        /// Moves each channel the given percent of the way to black.
        /// </summary>
        public static Color Darken(this Color color, uint percent)
        {
            return Color.FromArgb(color.A, Toward(color.R, 0, percent), Toward(color.G, 0, percent), Toward(color.B, 0, percent));
        }

        private static byte Toward(byte channel, byte target, uint percent)
        {
            return (byte)Math.Round(channel + (target - channel) * Math.Min(percent, 100u) / 100.0);
        }
    }
}
