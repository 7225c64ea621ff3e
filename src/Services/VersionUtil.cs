namespace AlroFen.Updater.Services;

public static class VersionUtil
{
    /// <summary>-1 / 0 / 1 like string.CompareTo, but numeric-aware ("1.10.0" &gt; "1.9.0" and "review.3" &gt; "review.1").</summary>
    public static int Compare(string a, string b)
    {
        var pa = a.Split('.', '-', '+');
        var pb = b.Split('.', '-', '+');
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing parts count as "0", so "1.2" equals "1.2.0". A text part facing a missing one
            // is a pre-release tag, so "1.0.0-review.1" ranks below "1.0.0".
            var sa = i < pa.Length ? pa[i] : "0";
            var sb = i < pb.Length ? pb[i] : "0";
            int cmp = long.TryParse(sa, out var na) && long.TryParse(sb, out var nb)
                ? na.CompareTo(nb)
                : i >= pa.Length ? 1
                : i >= pb.Length ? -1
                : string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            // Math.Sign is used because string.Compare may return any magnitude.
            if (cmp != 0) return Math.Sign(cmp);
        }
        return 0;
    }
}
