using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Notifications;

/// <summary>
/// Notification inbox port.
/// </summary>
public interface INotificationCenter
{
    IReadOnlyList<NotificationItem> Items { get; }
    int UnreadCount { get; }

    /// <summary>Raised when a notification is posted.</summary>
    event EventHandler<NotificationItem>? Posted;

    /// <summary>
    /// A null route posts the notification with no navigation target.
    /// </summary>
    void Post(NotificationSeverity severity, string title, string message, string? route = null);
    void MarkAllRead();
    void Clear();
}
