using IXDABEX.DriverAI.Core.Models;

namespace IXDABEX.DriverAI.Core.Notifications;

/// <summary>One posted notification; Route names the page it opens, if any.</summary>
public sealed record NotificationItem(NotificationSeverity Severity, string Title, string Message, string? Route, DateTimeOffset At)
{
    public bool IsRead { get; set; }
}

/// <summary>In-memory, thread-safe notification inbox, newest first.</summary>
public sealed class NotificationCenter : INotificationCenter
{
    private readonly object _gate = new();
    private readonly List<NotificationItem> _items = [];

    public IReadOnlyList<NotificationItem> Items { get { lock (_gate) return _items.ToList(); } }
    public int UnreadCount { get { lock (_gate) return _items.Count(i => !i.IsRead); } }

    public event EventHandler<NotificationItem>? Posted;

    public void Post(NotificationSeverity severity, string title, string message, string? route = null)
    {
        var item = new NotificationItem(severity, title, message, route, DateTimeOffset.Now);
        lock (_gate) _items.Insert(0, item);
        Posted?.Invoke(this, item);
    }

    public void MarkAllRead() { lock (_gate) foreach (var i in _items) i.IsRead = true; }

    public void Clear() { lock (_gate) _items.Clear(); }
}
