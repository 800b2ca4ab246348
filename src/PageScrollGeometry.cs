/*
 * Lays out a vertical stack of pages and converts between a scroll offset and a (page,
 * fraction-through-page) position. Offsets produces the page start positions that both Locate and
 * Offset require.
 */
using System;
using System.Collections.Generic;

namespace PageBridge.Windows;

/// <summary>Pure geometry for a vertical stack of pages.</summary>
internal static class PageScrollGeometry {
    /// <summary>
    /// Snaps to whole device pixels, at least one: height 100.3 at scale 1.5 gives 150.45, rounded
    /// to 150, back to 100.
    /// </summary>
    internal static double PixelAlignedHeight(double height, double rasterizationScale)
        => Math.Max(1, Math.Round(height * rasterizationScale, MidpointRounding.AwayFromZero)) / rasterizationScale;

    /// <summary>
    /// Heights [100, 200] with gap 10 and leading 5 give starts [5, 115].
    /// </summary>
    internal static double[] Offsets(IReadOnlyList<double> heights, double gap, double leading) {
        double[] result = new double[heights.Count];
        double cursor = leading;
        for (int i = 0; i < heights.Count; ++i) { result[i] = cursor; cursor += heights[i] + gap; }
        return result;
    }

    internal static (int Page, double Fraction) Locate(double offset, double[] offsets,
        IReadOnlyList<double> heights, double boundaryTolerance = 1)
    {
        if (offsets.Length == 0) return (0, 0);
        // The binary search depends on offsets being ascending, as Offsets yields for non-negative
        // heights and gap.
        int index = Array.BinarySearch(offsets, Math.Max(0, offset));
        if (index < 0) {
            int insertion = ~index;
            // An offset just short of the next page counts as that page: starts [5, 115], offset
            // 114.5, tolerance 1 gives page 1, fraction clamped to 0.
            index = insertion < offsets.Length && offset >= offsets[insertion] - Math.Max(0, boundaryTolerance)
                ? insertion : Math.Max(0, insertion - 1);
        }
        index = Math.Min(index, offsets.Length - 1);
        return (index, Math.Clamp((offset - offsets[index]) / Math.Max(1, heights[index]), 0, 1));
    }

    /// <summary>
    /// Inverse of Locate; page and fraction are clamped, and no pages gives 0.
    /// </summary>
    internal static double Offset(int page, double fraction, double[] offsets, IReadOnlyList<double> heights) =>
        offsets.Length == 0 ? 0 : offsets[Math.Clamp(page, 0, offsets.Length - 1)]
        + heights[Math.Clamp(page, 0, offsets.Length - 1)] * Math.Clamp(fraction, 0, 1);
}
