namespace IXDABEX.DriverAI.Core.Models;

/// <summary>Dotted driver version a.b.c.d; missing parts count as 0.</summary>
public readonly record struct DriverVersion(int Major, int Minor, int Build, int Revision) : IComparable<DriverVersion>
{
    public static bool TryParse(string? text, out DriverVersion version)
    {
        version = default;
        var parts = text?.Trim().Split('.');
        if (parts is null || parts.Length is 0 or > 4) return false;
        var n = new int[4];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n[i]))
                return false;
        version = new DriverVersion(n[0], n[1], n[2], n[3]);
        return true;
    }

    public int CompareTo(DriverVersion other)
    {
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Build.CompareTo(other.Build);
        return c != 0 ? c : Revision.CompareTo(other.Revision);
    }

    public static bool operator <(DriverVersion a, DriverVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(DriverVersion a, DriverVersion b) => a.CompareTo(b) > 0;

    public override string ToString() => $"{Major}.{Minor}.{Build}.{Revision}";
}
