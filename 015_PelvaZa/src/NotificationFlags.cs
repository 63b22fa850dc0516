#region Using Directives

using System;

#endregion

namespace PelvaZa
{
    /// <summary>
    /// Defines the notifications that can be sent via a notification channel.
    /// </summary>
    [Flags]
    public enum NotificationFlags
    {
        /// <summary>
        /// Send no notifications.
        /// </summary>
        None = 0,

        /// <summary>
        /// Send execution statistics.
        /// </summary>
        SendExecutionStats = (1 << 0),

        /// <summary>
        /// Send processes.
        /// </summary>
        SendProcessNotifications = (1 << 1),

        /// <summary>
        /// Send monitoring events.
        /// </summary>
        SendMonitoringEvents = (1 << 2),

        /// <summary>
        /// Send user events.
        /// </summary>
        SendUserEvents = (1 << 3),
    }
}
