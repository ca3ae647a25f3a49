namespace PrinterPier.Core.Snmp;

/// <summary>Dotted OID text: one spelling for comparisons, and the part below a table root.</summary>
public static class Oids
{
    /// <summary>Without spaces and a leading dot, so ".1.3.6" and "1.3.6" compare equal.</summary>
    public static string Normalize(string oid) => oid.Trim().TrimStart('.');

    /// <summary>What follows <paramref name="root"/> (without the dot), or null when the OID is not below it.</summary>
    public static string? Suffix(string oid, string root)
    {
        oid = Normalize(oid);
        root = Normalize(root) + ".";
        return oid.Length > root.Length && oid.StartsWith(root, StringComparison.Ordinal) ? oid.Substring(root.Length) : null;
    }

    /// <summary>Two or more numbers separated by dots.</summary>
    public static bool IsValid(string oid)
    {
        var parts = Normalize(oid).Split('.');
        return parts.Length >= 2 && parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit));
    }
}
