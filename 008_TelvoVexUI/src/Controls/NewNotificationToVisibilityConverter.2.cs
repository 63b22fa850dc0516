/*
 * Turns a NotificationState into the visibility of an unread indicator. Empty and AllRead give
 * Hidden, which keeps the element's layout space, and SomeUnread gives Visible. Any value that is
 * not a NotificationState gives null, and ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TelvoVex.UI.Controls
{
    public class NewNotificationToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast to a nullable enum yields null for null or other types instead of
            // throwing.
            var state = value as NotificationControl.NotificationState?;

            if (state == null)
            {
                return null;
            }

            switch (state.Value)
            {
                case NotificationControl.NotificationState.Empty:
                case NotificationControl.NotificationState.AllRead:
                    return Visibility.Hidden;

                case NotificationControl.NotificationState.SomeUnread:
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
