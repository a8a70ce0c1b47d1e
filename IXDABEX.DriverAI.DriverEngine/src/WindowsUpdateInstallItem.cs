using System.Runtime.Versioning;

namespace IXDABEX.DriverAI.DriverEngine;

/// <summary>Per-update result of an installation run.</summary>
public sealed record WindowsUpdateInstallItem(string UpdateId, string Title, bool Success, string Message);
