namespace PageBridge.Windows;

/// <summary>Rules of the reader that need no window.</summary>
internal static class ReaderController
{
    // "1-5, 8, 12-16": 1-based page ranges, ascending and non-overlapping; null when the text breaks that.
    internal static List<(int First, int Last)>? ValidRanges(string text)
    {
        var ranges = new List<(int First, int Last)>();
        foreach (var part in text.Split(','))
        {
            var bounds = part.Trim().Split('-');
            if (bounds.Length > 2 || !int.TryParse(bounds[0].Trim(), out var first) || !int.TryParse(bounds[^1].Trim(), out var last)
                || first < 1 || last < first || ranges.Count > 0 && first <= ranges[^1].Last) return null;
            ranges.Add((first, last));
        }
        return ranges;
    }
}
