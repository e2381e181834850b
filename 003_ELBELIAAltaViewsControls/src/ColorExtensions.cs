using System.Windows.Media;

namespace ELBELIA.Alta.Views
{
    public static class ColorExtensions
    {
        /// <summary>
        /// "#RRGGBB" or "#AARRGGBB" (or a colour name) to a Color.
        /// </summary>
        public static Color GetColorFromHexString(this string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
    }
}
