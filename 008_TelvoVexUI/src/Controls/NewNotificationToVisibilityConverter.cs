/*
 * Maps the notification control's state to the visibility of the unread marker, which shows only
 * while some notifications are unread. Input that is not a NotificationState yields null, and
 * converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// Converts a NotificationState to a Visibility to show the animated
    /// red number on the notification badge
    /// </summary>
    public class NewNotificationToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            NotificationControl.NotificationState? state = value as NotificationControl.NotificationState?;
            if (state.HasValue)
            {
                switch (state.Value)
                {
                    case NotificationControl.NotificationState.Empty:
                    case NotificationControl.NotificationState.AllRead:
                        // Hidden rather than Collapsed keeps the marker's layout space, so the
                        // surrounding badge does not shift when the marker appears or disappears.
                        return Visibility.Hidden;
                    case NotificationControl.NotificationState.SomeUnread:
                        return Visibility.Visible;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
