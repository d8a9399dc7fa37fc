using System.Globalization;

namespace LordeMex.Agent.Update;

/// <summary>Sürüm karşılaştırması: MAJOR.MINOR.PATCH[-önsürüm]; önsürüm aynı numaralı sürümden küçüktür.</summary>
public readonly record struct SemVer(int Major, int Minor, int Patch, string? Pre) : IComparable<SemVer>
{
    public static bool TryParse(string? s, out SemVer v)
    {
        v = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var text = s.Trim().TrimStart('v');
        var dash = text.IndexOf('-');
        var pre = dash >= 0 ? text[(dash + 1)..] : null;
        var parts = (dash >= 0 ? text[..dash] : text).Split('.');
        if (parts.Length != 3 || pre is { Length: 0 }) return false;
        var n = new int[3];
        for (var i = 0; i < 3; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
        v = new SemVer(n[0], n[1], n[2], pre);
        return true;
    }

    public static SemVer Parse(string s) =>
        TryParse(s, out var v) ? v : throw new FormatException("Geçersiz sürüm: " + s);

    public int CompareTo(SemVer o)
    {
        var c = Major.CompareTo(o.Major);
        if (c == 0) c = Minor.CompareTo(o.Minor);
        if (c == 0) c = Patch.CompareTo(o.Patch);
        if (c != 0 || Pre == o.Pre) return c;
        if (Pre is null) return 1;
        if (o.Pre is null) return -1;
        // Önsürüm noktalarla bölünür; sayısal parçalar sayı olarak, diğerleri metin olarak karşılaştırılır.
        var a = Pre.Split('.');
        var b = o.Pre.Split('.');
        for (var i = 0; i < Math.Min(a.Length, b.Length) && c == 0; i++)
        {
            var an = int.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out var x);
            var bn = int.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out var y);
            c = an && bn ? x.CompareTo(y) : an != bn ? (an ? -1 : 1) : string.CompareOrdinal(a[i], b[i]);
        }
        return c != 0 ? c : a.Length.CompareTo(b.Length);
    }

    public static bool operator <(SemVer a, SemVer b) => a.CompareTo(b) < 0;
    public static bool operator >(SemVer a, SemVer b) => a.CompareTo(b) > 0;

    public override string ToString() => $"{Major}.{Minor}.{Patch}" + (Pre is null ? "" : "-" + Pre);
}
