/*
 * Turns a NotificationState into the visibility of the notification control. Empty collapses it so
 * it takes no layout space, while SomeUnread and AllRead show it. Values that are not states give
 * null, and ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TelvoVex.UI.Controls
{
    public class NotificationStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast yields null for null or other types instead of throwing.
            var state = value as NotificationControl.NotificationState?;

            if (state == null)
            {
                return null;
            }

            switch (state.Value)
            {
                case NotificationControl.NotificationState.Empty:
                    return Visibility.Collapsed;

                case NotificationControl.NotificationState.SomeUnread:
                case NotificationControl.NotificationState.AllRead:
                    return Visibility.Visible;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
