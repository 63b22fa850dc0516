/*
 * Maps the notification control's state to a visibility: the element is visible while any
 * notifications exist, read or unread, and collapsed when the list is empty. Input that is not a
 * state yields null, and converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// Converts a NotificationState to a Visibility
    /// </summary>
    public class NotificationStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            NotificationControl.NotificationState? state = value as NotificationControl.NotificationState?;
            if (state.HasValue)
            {
                switch (state.Value)
                {
                    case NotificationControl.NotificationState.Empty:
                        // Collapsed removes the element from layout entirely, unlike the Hidden
                        // used by the unread-marker converter.
                        return Visibility.Collapsed;
                    case NotificationControl.NotificationState.SomeUnread:
                    case NotificationControl.NotificationState.AllRead:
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
