/*
 * Holds one window's list of notifications, shows them in a popup overlay and exposes a summary
 * State for binding. The control registers with the NotificationManager singleton when loaded and
 * unregisters when unloaded, and the manager calls AddNotification and ClearNotifications on it.
 * Changes to the list or to the read flags are followed by _RefreshState, which recomputes State.
 * Opening the overlay marks every entry read, and each entry's close button removes only that
 * entry.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Linq;

namespace TelvoVex.UI.Controls
{
    public partial class NotificationControl : UserControl
    {
        /// <summary>
        /// Empty means there are no entries. SomeUnread means at least one entry is unread. AllRead
        /// means entries exist and every one of them has been read.
        /// </summary>
        public enum NotificationState
        {
            Empty,
            SomeUnread,
            AllRead
        }

        /// <summary>
        /// This is a dependency property so the XAML can bind the visibility converters to it. The
        /// setter is private, and in this class only _RefreshState assigns it.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register("State", typeof(NotificationState), typeof(NotificationControl));

        private readonly ImageSource _infoIcon;
        private readonly ImageSource _warnIcon;
        private readonly ImageSource _errIcon;

        public NotificationState State
        {
            get
            {
                return (NotificationState)GetValue(StateProperty);
            }

            private set
            {
                SetValue(StateProperty, value);
            }
        }
        /// <summary>
        /// The newest entry is at index 0. The list is the items control's ItemsSource, so inserts
        /// and removals appear at once.
        /// </summary>
        private ObservableCollection<Notification> _notifications =
            new ObservableCollection<Notification>();

        public NotificationControl()
        {
            InitializeComponent();
            _infoIcon = (ImageSource)Resources["icon-info"];
            _warnIcon = (ImageSource)Resources["icon-warning"];
            _errIcon = (ImageSource)Resources["icon-error"];
            // Bindings in the control's own XAML resolve against the control itself, for example
            // against State.
            DataContext = this;

            items.ItemsSource = _notifications;
        }

        public NotificationControl(RibbonTabHeader elem) : this()
        {
            // Places the control 10 pixels past the given ribbon tab header's current width and
            // matches the button height to the header's.
            this.Margin = new Thickness(elem.ActualWidth+10, 1, 0, 0);
            this.button.Height = elem.ActualHeight;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // StackOverflowException if executed in Visual Studio designer
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // Registration requires the control to already be inside a window, which is why it
                // runs on Loaded rather than in the constructor.
                NotificationManager.Instance.RegisterNotificationControl(this);
            }
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // StackOverflowException if executed in Visual Studio designer
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                NotificationManager.Instance.UnregisterNotificationControl(this);
            }
        }

        /// <summary>
        /// The icon is fixed from the severity at creation, and the read flag only ever goes from
        /// false to true.
        /// </summary>
        private class Notification
        {
            public string Text { get; private set; }
            public string Description { get; private set; }
            public NotificationManager.NotificationSeverity Severity { get; private set; }
            public ImageSource Icon { get; private set; }

            public bool HasBeenRead { get; private set; }

            public Notification(
                string text, string description,
                NotificationManager.NotificationSeverity severity,
                ImageSource icon)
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
        }

        public void AddNotification(
            NotificationManager.NotificationSeverity severity,
            string text, string description)
        {
            // Move an identical notification to the top instead of double-adding it
            for (int i=_notifications.Count-1; i>=0; i--)
            {
                Notification existing = _notifications[i];
                if (existing.Text == text &&
                    existing.Description == description &&
                    existing.Severity == severity)
                {
                    // A match requires the same text, description and severity. The existing entry
                    // is moved to index 0 as it is, so the list keeps a single copy of it.
                    _notifications.RemoveAt(i);
                    _notifications.Insert(0, existing);
                    return;
                }
            }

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

            Notification notify = new Notification(
                text, description, severity, icon);

            // New entries go on top and start unread, so State becomes SomeUnread.
            _notifications.Insert(0, notify);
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

            // If there are no other notifications, hide the overlay
            _RefreshState();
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
            // Opening the overlay counts as reading. Every entry is marked read, so State becomes
            // AllRead while any entries exist.
            overlay.IsOpen = true;

            foreach (Notification notification in _notifications)
            {
                notification.MarkRead();
            }
            _RefreshState();
        }

        private void CloseNotificationButton_Click(object sender, RoutedEventArgs e)
        {
            Button closeButton = (Button)sender;
            // Each close button sits in an item template whose DataContext is the Notification it
            // belongs to.
            Notification notification = closeButton.DataContext as Notification;
            _RemoveNotification(notification);
        }
    }
}
