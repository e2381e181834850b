/*
 * Turns a NotificationSeverity into a new vector icon element on each conversion. Success and
 * Error get their own icons, Warning gets a yellow warning icon, and any other value gets a white
 * warning icon. The value is cast directly, so a null value throws. Converting back always returns
 * null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ELBELIA.Alta.Views.VectorImages;
using Mvvm.Core.Notification;

namespace Mvvm.Overlay.Views.Converters
{
    public class NotificationSeverityIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((NotificationSeverity)value)
            {
                case NotificationSeverity.Success:
                    return new Success();
                case NotificationSeverity.Warning:
                    return new Warning { Foreground = Brushes.Yellow };
                case NotificationSeverity.Error:
                    return new Failure();
                default:
                    return new Warning { Foreground = Brushes.White };
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
