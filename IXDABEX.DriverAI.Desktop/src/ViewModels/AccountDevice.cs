/*
 * Immutable record of one account device, with its plan and an optional last-seen time.
 */
using System.Text.Json.Serialization;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

public sealed record AccountDevice(string Id, string Name, string Plan, DateTimeOffset? LastSeen);
