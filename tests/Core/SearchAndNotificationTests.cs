/*
 * Exercises a search index and a notification center through their public calls. The index matches
 * queries regardless of accents, punctuation and hyphens. The notification center's Posted event,
 * newest-first Items list, unread count, MarkAllRead and Clear are checked in that order.
 */
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.Core.Search;

namespace IXDABEX.DriverAI.Tests.Core;

public class SearchAndNotificationTests
{
    [Fact]
    public void Search_finds_entries_with_and_without_accents()
    {
        var index = new SearchIndex();
        index.Add(new SearchEntry(SearchKind.Device, "Micrófono USB", "Audio", "Hardware360", ["grabación"]));
        index.Add(new SearchEntry(SearchKind.Function, "Wi-Fi", "Red", "Repair", ["inalámbrica"]));

        // Assert.Single proves that only the intended entry matches each spelling: accent-free,
        // wrapped in punctuation, and with a space in place of the hyphen.
        Assert.Equal("Micrófono USB", Assert.Single(index.Search("microfono", 5)).Entry.Title);
        Assert.Equal("Micrófono USB", Assert.Single(index.Search("¿Micrófono?", 5)).Entry.Title);
        Assert.Equal("Wi-Fi", Assert.Single(index.Search("wi fi", 5)).Entry.Title);
        Assert.Empty(index.Search("impresora", 5));

        // Replacing the Device kind with an empty list removes its entry, so the query that
        // matched before now finds nothing.
        index.ReplaceKind(SearchKind.Device, []);
        Assert.Empty(index.Search("microfono", 5));
    }

    [Fact]
    public void Notification_center_counts_unread_and_marks_all_read()
    {
        var center = new NotificationCenter();
        NotificationItem? posted = null;
        center.Posted += (_, n) => posted = n;

        center.Post(NotificationSeverity.Warning, "Driver", "Hay una actualización", "DriverUpdater");
        center.Post(NotificationSeverity.Info, "Info", "Texto");

        // Posted fires on each Post, so the captured item is the second one, which also sits at
        // Items[0].
        Assert.Equal("Info", posted?.Title);
        Assert.Equal(2, center.UnreadCount);
        Assert.Equal("Info", center.Items[0].Title);
        center.MarkAllRead();
        Assert.Equal(0, center.UnreadCount);
        center.Clear();
        Assert.Empty(center.Items);
    }
}
