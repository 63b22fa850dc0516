/*
 * Sends notifications from code that knows only a Window to the single NotificationControl
 * registered for that window. One shared instance holds a two-way control/window map and the keys
 * of notifications added since the last Clear. A control must be registered for its window before
 * Add, AddOneTime or Clear is called, or those calls throw. Delivery to the control happens on the
 * window's dispatcher thread.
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
        };

        private static NotificationManager _instance;
        /// <summary>
        /// Created on first access; the null check takes no lock.
        /// </summary>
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
        /// Both directions share one dictionary: each registration adds a control-to-window entry
        /// and a window-to-control entry.
        /// </summary>
        private Dictionary<object, object> _notificationControls = new Dictionary<object, object>();

        private HashSet<string> _notificationKeysThisSession = new HashSet<string>();

        private NotificationManager()
        {
        }

        public void RegisterNotificationControl(NotificationControl notificationControl)
        {
            var window = Window.GetWindow(notificationControl);

            // Window.GetWindow returns null until the control is inside a window's tree.
            if (window == null)
            {
                throw new InvalidOperationException("The adorner must already be added to the window before registration");
            }

            if (_notificationControls.ContainsKey(notificationControl))
            {
                throw new InvalidOperationException("The notification control has already been registered");
            }

            if (_notificationControls.ContainsKey(window))
            {
                throw new InvalidOperationException("Only one notification control is allowed for each window");
            }

            _notificationControls.Add(notificationControl, window);
            _notificationControls.Add(window, notificationControl);
        }

        public void UnregisterNotificationControl(NotificationControl notificationControl)
        {
            // The indexer throws KeyNotFoundException if the control was never registered.
            var window = _notificationControls[notificationControl];
            _notificationControls.Remove(notificationControl);
            _notificationControls.Remove(window);
        }

        public void AddOneTime(Window window, NotificationSeverity severity, string text, string description)
        {
            _Add(window, severity, text, description, true);
        }

        public void Add(Window window, NotificationSeverity severity, string text, string description)
        {
            _Add(window, severity, text, description, false);
        }

        private void _Add(Window window, NotificationSeverity severity, string text, string description, bool oncePerSession)
        {
            object value;

            if (!_notificationControls.TryGetValue(window, out value))
            {
                throw new InvalidOperationException("The notification control is not registered");
            }

            var notificationControl = (NotificationControl)value;

            // For example, Warning, "Low disk", "5% free" gives the key "Warning|Low disk|5%
            // free".
            string key = $"{severity}|{text}|{description}";

            // The key is recorded on every call, plain Add included, so AddOneTime is skipped even
            // when the earlier call with that key was a plain Add.
            if (!_notificationKeysThisSession.Add(key) && oncePerSession)
            {
                return;
            }

            Action action = () => notificationControl.AddNotification(severity, text, description);

            // Runs at once on the UI thread; otherwise it is queued with BeginInvoke, so Add
            // returns before the control changes.
            if (window.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                window.Dispatcher.BeginInvoke(action);
            }
        }

        public void Clear(Window window)
        {
            object value;

            if (!_notificationControls.TryGetValue(window, out value))
            {
                throw new InvalidOperationException("The notification control is not registered");
            }

            var notificationControl = (NotificationControl)value;
            notificationControl.ClearNotifications();

            // The key set is shared, so clearing any one window resets one-time keys for all
            // windows.
            _notificationKeysThisSession.Clear();
        }
    }
}
