/*
 * Keeps the list of notifications for one window and exposes a State that bindings turn into
 * visibility. Outside the designer it registers itself with NotificationManager on Loaded, and the
 * manager forwards Add calls to AddNotification on the UI thread. New items go to the top, and an
 * identical existing item is moved to the top instead of being duplicated. Clicking the button
 * opens the overlay and marks every item read, and each removal or clear recomputes State.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Media;

namespace TelvoVex.UI.Controls
{
    public partial class NotificationControl : UserControl
    {
        private readonly ImageSource _infoIcon;
        private readonly ImageSource _warnIcon;
        private readonly ImageSource _errIcon;

        /// <summary>
        /// Used as the items control's source, so inserts and removals update the shown list
        /// directly.
        /// </summary>
        ObservableCollection<Notification> _notifications = new ObservableCollection<Notification>();

        public enum NotificationState
        {
            Empty,
            SomeUnread,
            AllRead
        }

        /// <summary>
        /// Read status only moves from false to true, through MarkRead.
        /// </summary>
        private class Notification
        {
            public string Text { get; private set; }
            public string Description { get; private set; }
            public NotificationManager.NotificationSeverity Severity { get; private set; }
            public ImageSource Icon { get; private set; }
            public bool HasBeenRead { get; private set; }

            public Notification(string text, string description, NotificationManager.NotificationSeverity severity, ImageSource icon)
            {
                Text = text;
                Description = description;
                Severity = severity;
                Icon = icon;
                HasBeenRead = false;
            }

            public void MarkRead()
            {
                HasBeenRead = true;
            }
        };

        /// <summary>
        /// Registered without metadata, so its default is the first enum member, Empty, until a
        /// notification arrives.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register("State", typeof(NotificationState), typeof(NotificationControl));

        public NotificationState State
        {
            get { return (NotificationState)GetValue(StateProperty); }
            private set { SetValue(StateProperty, value); }
        }

        public NotificationControl()
        {
            InitializeComponent();

            _infoIcon = (ImageSource)this.Resources["icon-info"];
            _warnIcon = (ImageSource)this.Resources["icon-warning"];
            _errIcon = (ImageSource)this.Resources["icon-error"];

            // Lets bindings inside the control resolve against its own State.
            this.DataContext = this;
            items.ItemsSource = _notifications;
        }

        public NotificationControl(RibbonTabHeader elem)
            : this()
        {
            // Places the control 10 units to the right of the ribbon tab header and matches the
            // button height to it. Both values are zero if the header has not been laid out yet.
            this.Margin = new Thickness(elem.ActualWidth + 10, 1, 0, 0);
            button.Height = elem.ActualHeight;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Registration waits for Loaded because the manager throws unless the control is
                // already inside a window; Unloaded undoes it.
                NotificationManager.Instance.RegisterNotificationControl(this);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                NotificationManager.Instance.UnregisterNotificationControl(this);
            }
        }

        public void AddNotification(NotificationManager.NotificationSeverity severity, string text, string description)
        {
            for (int i = _notifications.Count - 1; i >= 0; i--)
            {
                var n = _notifications[i];

                // A match needs the same text, description and severity. A moved duplicate keeps
                // its read status and State is not recomputed, so repeating a read item does not
                // turn the unread indicator back on.
                if (n.Text == text && n.Description == description && n.Severity == severity)
                {
                    _notifications.RemoveAt(i);
                    _notifications.Insert(0, n);
                    return;
                }
            }

            // A severity outside the three cases leaves the icon null.
            ImageSource icon = null;

            switch (severity)
            {
                case NotificationManager.NotificationSeverity.Info:
                    icon = _infoIcon;
                    break;
                case NotificationManager.NotificationSeverity.Warning:
                    icon = _warnIcon;
                    break;
                case NotificationManager.NotificationSeverity.Error:
                    icon = _errIcon;
                    break;
            }

            var notification = new Notification(text, description, severity, icon);
            _notifications.Insert(0, notification);
            _RefreshState();
        }

        public void ClearNotifications()
        {
            _notifications.Clear();
            _RefreshState();
        }

        private void _RemoveNotification(Notification notification)
        {
            _notifications.Remove(notification);
            _RefreshState();

            // Closing the last item also closes the open overlay.
            if (!_notifications.Any() && overlay.IsOpen)
            {
                overlay.IsOpen = false;
            }
        }

        private void _RefreshState()
        {
            if (!_notifications.Any())
            {
                State = NotificationState.Empty;
            }
            else if (_notifications.Any(n => !n.HasBeenRead))
            {
                State = NotificationState.SomeUnread;
            }
            else
            {
                State = NotificationState.AllRead;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            overlay.IsOpen = true;

            // Opening the list marks every item read, so State becomes AllRead unless the list is
            // empty.
            foreach (var n in _notifications)
            {
                n.MarkRead();
            }

            _RefreshState();
        }

        private void CloseNotificationButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked close button's DataContext is taken as the Notification it belongs to.
            var notification = ((Button)sender).DataContext as Notification;
            _RemoveNotification(notification);
        }
    }
}
