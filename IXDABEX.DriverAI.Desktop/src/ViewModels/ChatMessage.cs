/*
 * Immutable chat entry holding the sender role, text, timestamp and an optional agent name.
 */
using System;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed record ChatMessage(string Role, string Text, DateTimeOffset At, string? Agent = null)
{
    /// <summary>
    /// Ordinal, case-sensitive match, so "User" or "user " yields false.
    /// </summary>
    public bool IsUser => Role == "user";
}
