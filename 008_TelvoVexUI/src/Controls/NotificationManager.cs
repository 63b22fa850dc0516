/*
 * Routes notifications from code that knows only a Window to the one NotificationControl
 * registered for that window. A single map links each control to its window and each window to its
 * control. Each add builds a key from the severity, text and description and records it in a set
 * shared by all windows, and AddOneTime uses that set to drop repeats.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace TelvoVex.UI.Controls
{
    public class NotificationManager
    {
        public enum NotificationSeverity
        {
            Info,
            Warning,
            Error
        }

        static NotificationManager _instance;

        public static NotificationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NotificationManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Each registration adds two entries, control to window and window to control, so a lookup
        /// works with either object.
        /// </summary>
        private Dictionary<object, object> _notificationControls = new Dictionary<object, object>();
        /// <summary>
        /// Holds the keys seen since the last Clear, across all windows.
        /// </summary>
        private HashSet<string> _notificationKeysThisSession = new HashSet<string>();

        private NotificationManager()
        {
        }

        public void RegisterNotificationControl(NotificationControl notificationControl)
        {
            Window parent = Window.GetWindow(notificationControl);

            if (parent == null)
            {
                throw new InvalidOperationException("The adorner must already be added to the window before registration");
            }

            if (_notificationControls.ContainsKey(notificationControl))
            {
                throw new InvalidOperationException("The notification control has already been registered");
            }

            // This check enforces one control per window. Without it, the second Add below would
            // throw on a duplicate key after the first entry had already been added.
            if (_notificationControls.ContainsKey(parent))
            {
                throw new InvalidOperationException("Only one notification control is allowed for each window");
            }

            // Set up a reference both ways so we can get the window from the control or vice versa
            _notificationControls.Add(notificationControl, parent);
            _notificationControls.Add(parent, notificationControl);
        }

        public void UnregisterNotificationControl(NotificationControl notificationControl)
        {
            // The control must be registered, because the dictionary indexer throws
            // KeyNotFoundException otherwise.
            object parent = _notificationControls[notificationControl];

            _notificationControls.Remove(notificationControl);
            _notificationControls.Remove(parent);
        }

        public void AddOneTime(Window window, NotificationSeverity severity, string text, string description)
        {
            _Add(window, severity, text, description, oncePerSession: true);
        }

        public void Add(Window window, NotificationSeverity severity, string text, string description)
        {
            _Add(window, severity, text, description, oncePerSession: false);
        }

        private void _Add(
            Window window, NotificationSeverity severity,
            string text, string description,
            bool oncePerSession)
        {
            object resultObject;
            if (!_notificationControls.TryGetValue(window, out resultObject))
            {
                throw new InvalidOperationException("The notification control is not registered");
            }

            NotificationControl notificationControl = (NotificationControl)resultObject;

            // For example, Warning with "Low disk" and "Free space" gives the key "Warning|Low
            // disk|Free space".
            string notificationKey = $"{severity}|{text}|{description}";

            // Check if this notification has already existed this session
            // and don't add it if it's a "oneTimePerSession"
            if ((!_notificationKeysThisSession.Add(notificationKey)) && oncePerSession)
            {
                // HashSet.Add runs before the flag is tested, so plain Add calls also record their
                // key, and a later AddOneTime with the same content is skipped.
                return;
            }

            // Add the notification, making sure to switch to the UI thread if needed
            Action addNotification = () => notificationControl.AddNotification(severity, text, description);
            // CheckAccess is true only on the window's UI thread. From any other thread the call
            // is queued with BeginInvoke, and this method returns before the notification is
            // shown.
            if (window.Dispatcher.CheckAccess())
            {
                addNotification();
            }
            else
            {
                window.Dispatcher.BeginInvoke(addNotification);
            }
        }

        public void Clear(Window window)
        {
            object resultObject;
            if (!_notificationControls.TryGetValue(window, out resultObject))
            {
                throw new InvalidOperationException("The notification control is not registered");
            }

            NotificationControl notificationControl = (NotificationControl)resultObject;
            notificationControl.ClearNotifications();
            // The key set is shared, so clearing one window lets one-time notifications appear
            // again in every window.
            _notificationKeysThisSession.Clear();
        }
    }
}
