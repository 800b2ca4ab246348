/*
 * Builds the glossary choice list for the selected document and defines the reader's page counter
 * box. GlossaryPickerAsync asks the backend for all glossaries and keeps those whose languages fit
 * the document's language pair. It then appends an entry for creating a new glossary and
 * preselects one item. PageNumberInput keeps a whole page number between 1 and Maximum, and raises
 * ValueChanged only when that number actually moves.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.UI.Xaml.Input;
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using System.IO;
using Microsoft.UI.Input;

namespace PageBridge.Windows;
#pragma warning disable CA1031

public sealed partial class MainWindow {
    private async Task<ComboBox> GlossaryPickerAsync(string? preferred) {
        JsonNode? glossaries = await backend.CallAsync("glossaries");
        // A non-empty reading_source_language (or reading_target_language) wins over the plain
        // source_language (target_language) field of the selected document.
        string sourceCode = (Text(selected, "reading_source_language")?.Length > 0
            ? Text(selected, "reading_source_language") : Text(selected, "source_language"))!;
        string targetCode = (Text(selected, "reading_target_language")?.Length > 0
            ? Text(selected, "reading_target_language") : Text(selected, "target_language"))!;
        ComboBox picker = new() { Width = 300 };

        // Ids of glossaries already linked to the document; null array entries become empty
        // strings, and no selection or no glossary_ids key gives an empty list.
        List<string> linked = selected?["glossary_ids"]?.AsArray().Select(n => n?.GetValue<string>() ?? "").ToList() ?? [];
        foreach (JsonObject item in glossaries?["glossaries"]?.AsArray().OfType<JsonObject>()
            ?? Enumerable.Empty<JsonObject>()) {
            // Builtin glossaries are never offered. A glossary with an empty or missing language
            // accepts any language on that side; otherwise its language must equal the document's,
            // so a source "en" glossary is skipped for a "de" document.
            if (Flag(item, "builtin") || (Text(item, "source_language") is { Length: > 0 } sourceValue && sourceValue != sourceCode)
                || (Text(item, "target_language") is { Length: > 0 } targetValue && targetValue != targetCode)) continue;
            picker.Items.Add(new ComboBoxItem { Content = Text(item, "name"), Tag = Text(item, "id") });
        }
        // The creation entry is always added last, so entries is never empty and entries[^1] below
        // always exists.
        picker.Items.Add(new ComboBoxItem { Content = $"新建：{Path.GetFileNameWithoutExtension(Text(selected, "name"))} 术语", Tag = NewGlossaryTag });
        List<ComboBoxItem> entries = picker.Items.OfType<ComboBoxItem>().ToList();
        // Selection order: the caller's preferred id, then the first linked glossary in list
        // order, then the creation entry.
        picker.SelectedItem = entries.FirstOrDefault(e => (string?)e.Tag == preferred)
            ?? entries.FirstOrDefault(e => e.Tag is string id && linked.Contains(id))
            ?? entries[^1];
        return picker;
    }
}

/// <summary>
/// Compact numeric text box used as the reader page counter; its width
/// follows the number of digits of the maximum page.
/// </summary>
internal sealed class PageNumberInput : TextBox {
    private double maximum = 1;
    private double current = 1;

    internal event System.EventHandler? ValueChanged;

    internal double Maximum {
        get => maximum;
        // Width grows 7 per digit of the maximum, kept within 32 to 58: maximum 250 gives 12 + 3 *
        // 7 = 33. Reassigning Value re-clamps the current page to the new maximum and may raise
        // ValueChanged.
        set { maximum = value; Width = Math.Clamp(12 + Math.Max(1, (int)maximum).ToString(System.Globalization.CultureInfo.InvariantCulture).Length * 7, 32, 58); Value = current; }
    }
    internal double Value {
        get => current;
        set {
            // Non-finite input keeps the current page; anything else is truncated and then
            // clamped, so 7.9 with maximum 5 becomes 5.
            double normalized = Math.Clamp(double.IsFinite(value) ? Math.Truncate(value) : current, 1, Math.Max(1, maximum));
            bool changed = normalized != current; current = normalized;
            string text = ((int) normalized).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Text is rewritten even when the number is unchanged, which puts back the shown
            // number after rejected or clamped input.
            if (Text != text) Text = text;
            // Listeners hear only real changes, not repeated assignments of the same page.
            if (changed) ValueChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    internal PageNumberInput() {
        Text = "1"; MaxLength = 6; FontSize = 12; Width = 32; MinWidth = 0; Height = 28; MinHeight = 0;
        TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center; VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        Padding = new Microsoft.UI.Xaml.Thickness(3, 7, 3, 1); BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        InputScope = new Microsoft.UI.Xaml.Input.InputScope { Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } } };
        // Leaving the box commits whatever was typed; entering it selects everything so typing
        // replaces the number.
        GotFocus += (_, _) => SelectAll(); LostFocus += (_, _) => Commit();
        KeyDown += (_, e) => {
            // Enter commits in place, while Escape reassigns the current page, which only restores
            // the text.
            if (e.Key == VirtualKey.Enter) { Commit(); SelectAll(); e.Handled = true; }
            else if (e.Key == VirtualKey.Escape) { Value = current; SelectAll(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Only plain integers parse ("12.5" fails); unparsable text falls back to the current page,
    /// and out-of-range numbers are clamped by Value.
    /// </summary>
    private void Commit() => Value = int.TryParse(Text.Trim(), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out int parsed) ? parsed : current;

}
