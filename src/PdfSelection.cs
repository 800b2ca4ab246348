/*
 * Models rectangles in PDF page coordinates and a text selection lying on one page. Rectangles
 * convert to and from JSON objects with x, y, width and height. A selection exposes its rectangles
 * as a JSON list of page-and-rect regions.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using System.Text.Json;
using System;
using System.Text.Encodings.Web;
using System.Runtime.CompilerServices;
using WinRT;
using Windows.Foundation;
using System.Linq;


namespace PageBridge.Windows;

/// <summary>
/// A rectangle in PDF page space.
/// </summary>
internal readonly record struct PdfRect(double X, double Y, double Width, double Height) {
    /// <summary>
    /// Any missing field reads as 0, so a null node yields an empty rectangle at the origin.
    /// </summary>
    internal static PdfRect Read(System.Text.Json.Nodes.JsonNode? value) =>
        new(value?["x"]?.GetValue<double>() ?? 0, value?["y"]?.GetValue<double>() ?? 0,
            value?["width"]?.GetValue<double>() ?? 0, value?["height"]?.GetValue<double>() ?? 0);

    internal System.Text.Json.Nodes.JsonObject ToJson() =>
        new() { ["x"] = X, ["y"] = Y, ["width"] = Width, ["height"] = Height };

    internal bool Contains(double x, double y) => x >= X && x <= X + Width && y >= Y && y <= Y + Height;
    /// <summary>
    /// Returns the squared distance to the nearest edge, 0 on or inside the rectangle: point (13,
    /// 4) against (0, 0, 10, 10) gives 9.
    /// </summary>
    internal double Distance(double x, double y) => Math.Pow(Math.Max(0, Math.Max(X - x, x - X - Width)), 2)
        + Math.Pow(Math.Max(0, Math.Max(Y - y, y - Y - Height)), 2);
    /// <summary>
    /// Smallest rectangle covering both, measured from the lower of each minimum to the higher of
    /// each maximum.
    /// </summary>
    internal PdfRect Union(PdfRect other) => new(Math.Min(X, other.X), Math.Min(Y, other.Y),
        Math.Max(X + Width, other.X + other.Width) - Math.Min(X, other.X),
        Math.Max(Y + Height, other.Y + other.Height) - Math.Min(Y, other.Y));
}

/// <summary>
/// A text selection on one PDF page with its source hash, text and rectangles.
/// </summary>
internal sealed record PdfSelection(int Page, string SourceHash, string Text, IReadOnlyList<PdfRect> Rects) {
    /// <summary>
    /// A new array is built on every access, one region per rectangle, each tagged with the
    /// selection's page.
    /// </summary>
    internal System.Text.Json.Nodes.JsonArray Regions => new(Rects.Select(r => new System.Text.Json.Nodes.JsonObject {
        ["page"] = Page, ["rect"] = r.ToJson() }).ToArray());
}
