/*
 * Builds the dialogs and status updates for glossary terms, library-wide search, reading PDF
 * export and the startup update check, plus the language labels above the two PDF panes. Each
 * dialog is assembled in code, sends its request to the backend through the shared backend object,
 * and on success reloads the selected document or moves the view to a result. Shared fields such
 * as selected, translationCancellation, translationPreparing and exportCancellation decide which
 * actions are allowed. Long backend jobs report progress through callbacks that
 * DispatchJobProgressAsync routes back to the controls, and a CancellationTokenSource ends each
 * job when its dialog closes or the user cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.System;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ProjectedBackdrop = Microsoft.UI.Composition.SystemBackdrops;
using NativeBackdrop = Microsoft.UI.Xaml.Media.SystemBackdrop;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Refreshes both pane labels in one loop: the original pane with translated false, then the
    /// translated pane with true. Only the translated pane can be replaced by the page notice.
    /// </summary>
    private void UpdatePDFPaneLabels()
    {
        foreach (var (label, translated) in new[] { (originalLanguage, false), (translatedLanguage, true) })
        {
            // When a reading exists, the label uses the reading_* language fields, otherwise the
            // plain ones. For example, the translated pane with a reading reads
            // reading_target_language. With no document selected, both labels are cleared.
            label.Text = selected is null ? "" : LanguageName(Text(selected, HasReading ? (translated ? "reading_target_language" : "reading_source_language") : (translated ? "target_language" : "source_language")));
            // Adds the current reading page only to the translated pane, and only when mode index
            // 1 is shown and sync is off. This is the case where the two panes can show different
            // pages.
            if (selected is not null && translated && mode.SelectedIndex == 1 && !sync.IsOn)
                label.Text += $" · 第 {structuredReading.CurrentPage} 页";
            if (translated)
            {
                var notice = HasReading ? structuredReading.CurrentPageNotice : null;
                // A page notice replaces the label: the label collapses and the notice block shows
                // the label text followed by the short notice text.
                label.Visibility = notice is null ? Visibility.Visible : Visibility.Collapsed;
                readingPageNotice.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
                readingPageNoticeText.Text = notice is null ? "" : label.Text + " · " + notice.Value.Short;
                var detail = notice?.Details ?? "";
                // A null tooltip removes the old one, so an empty detail leaves no stale tooltip
                // behind.
                ToolTipService.SetToolTip(readingPageNotice, detail.Length > 0 ? detail : null);
                AutomationProperties.SetName(readingPageNotice, detail);
                AutomationProperties.SetHelpText(readingPageNotice, detail);
            }
        }
    }

    /// <summary>
    /// Export needs a selected document with a reading, and no translation running or being
    /// prepared, and no export in progress. ExportTranslationAsync checks this again after the save
    /// picker closes.
    /// </summary>
    private bool ReadingExportAvailable => selected is not null && HasReading && translationCancellation is null && !translationPreparing && exportCancellation is null;

    private static string? PickedGlossary(ComboBox picker)
    {
        var tag = (picker.SelectedItem as ComboBoxItem)?.Tag as string;
        // Both a missing tag and the NewGlossaryTag item map to null. The backend then gets a null
        // glossary_id instead of an id.
        return tag == null || tag == NewGlossaryTag ? null : tag;
    }

    /// <summary>
    /// Adds one source/target pair to a glossary linked to the current document. It can then
    /// retranslate the reading paragraphs that contain the source.
    /// </summary>
    private async Task AddTermDialogAsync(string source, string context)
    {
        if (selected is null) return;
        // The id is captured now, so the add and the reload still target this document even if the
        // selection changes while the dialog is open.
        var documentId = Text(selected, "id");
        var panel = new StackPanel { Spacing = 12, Width = 460 };
        if (context.Length > 0)
        {
            panel.Children.Add(new TextBlock { Text = "所在段落（可选中复制要固定的词）", FontSize = 11, Opacity = .65 });
            panel.Children.Add(new Border
            {
                Padding = new(8), CornerRadius = new(6),
                Background = Dark ? Brush(45, 45, 45) : Brush(238, 238, 238),
                Child = new ScrollViewer { Content = new TextBlock { Text = context, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, FontSize = 13 }, MaxHeight = 110 }
            });
        }
        var sourceBox = new TextBox { Header = "原文", Text = source, PlaceholderText = "例如 servo drive", MaxLength = 200 };
        var targetBox = new TextBox { Header = "译文", PlaceholderText = "留空表示保留原文不译", MaxLength = 200 };
        var picker = await GlossaryPickerAsync(null);
        picker.Header = "术语表";
        // The retranslate option is ticked and enabled only when a reading exists and no
        // translation is running or being prepared.
        var addedToCurrent = HasReading && translationCancellation is null && !translationPreparing;
        var retranslate = new CheckBox { Content = "立即重译阅读稿中包含这个术语的段落", IsChecked = addedToCurrent, IsEnabled = addedToCurrent };
        var error = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed) };
        panel.Children.Add(sourceBox);
        panel.Children.Add(targetBox);
        panel.Children.Add(picker);
        panel.Children.Add(retranslate);
        panel.Children.Add(new TextBlock { Text = "这个术语表会关联到当前文档，之后翻译和单段重试都会带上。英文按整词匹配（含常见词形变化），大写缩写区分大小写。", FontSize = 11, Opacity = .65, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(error);
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "加入术语表", Content = panel, PrimaryButtonText = "加入", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open while the backend call runs. Setting args.Cancel
            // on a blank source or a failed call keeps it open so the error text can be seen.
            var deferral = args.GetDeferral();
            try
            {
                if (sourceBox.Text.Trim().Length == 0) { error.Text = "请填写原文。"; args.Cancel = true; return; }
                await backend.CallAsync("glossary_add_terms", new JsonObject
                {
                    ["document_id"] = documentId,
                    ["glossary_id"] = PickedGlossary(picker),
                    ["terms"] = new JsonArray { new JsonObject { ["source"] = sourceBox.Text.Trim(), ["target"] = targetBox.Text.Trim() } }
                });
            }
            catch (Exception ex) { error.Text = ex.Message; args.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // The dialog only returns Primary after a successful add, because every failure path
        // cancels the close.
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;
        await ReloadAsync(documentId);
        // Retranslation runs only if the same document is still selected after the reload, and
        // passes the trimmed source as the term to look for. Otherwise only the status line
        // changes.
        if (retranslate.IsChecked == true && Text(selected, "id") == documentId) await RunTranslationAsync(null, [sourceBox.Text.Trim()]);
        else status.Text = "已加入术语表";
    }

    /// <summary>
    /// Asks the backend to suggest terms from the document with the active translation service. The
    /// user then picks which ones to add. Returns the id of the glossary the terms went into, or
    /// null if nothing was added.
    /// </summary>
    private async Task<string?> TermSuggestionsDialogAsync(string? preferredGlossary)
    {
        if (selected is null) return null;
        var documentId = Text(selected, "id");
        var services = await backend.CallAsync("profiles");
        var serviceId = Text(services, "active_id");
        // An empty active_id means no service is set up, so the dialog is not shown at all.
        if (serviceId == "") { status.Text = "请先配置翻译服务。"; return null; }

        var picker = await GlossaryPickerAsync(preferredGlossary);
        var rows = new StackPanel { Spacing = 4 };
        var busy = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 60, 0, 60) };
        busy.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32 });
        var busyText = new TextBlock { Text = "正在提取术语，长文档可能需要一两分钟…", Opacity = .7 };
        busy.Children.Add(busyText);
        var list = new ScrollViewer { Content = rows, Height = 330, Visibility = Visibility.Collapsed };
        var error = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed) };
        var panel = new StackPanel { Spacing = 10, Width = 640 };
        panel.Children.Add(new TextBlock { Text = "候选词在本机统计，再请所选模型挑出领域术语并给出常用译法。请逐条核对：取消勾选不需要的，修改不准确的译法；译文留空表示保留原文。", FontSize = 11, Opacity = .65, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(busy);
        panel.Children.Add(list);
        picker.Header = "加入到";
        panel.Children.Add(picker);
        panel.Children.Add(error);

        var entries = new List<(CheckBox Enabled, string Source, TextBox Target)>();
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "从文档提取术语", Content = panel, PrimaryButtonText = "加入所选术语", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = false };
        // Widens the dialog past its default max width so the 640-wide panel fits.
        dialog.Resources["ContentDialogMaxWidth"] = 720d;
        using var cancellation = new CancellationTokenSource();
        dialog.Opened += async (_, _) =>
        {
            try
            {
                await DispatchJobProgressAsync(() => busyText.Text = "候选 0 / 0 · 0%");
                // The request starts only once the dialog has opened, and is tied to the token
                // that is cancelled after the dialog closes. The glossary picked at open time is
                // sent along with the request.
                var result = await backend.CallAsync("glossary_suggest_terms", new JsonObject { ["document_id"] = documentId, ["service_id"] = serviceId, ["glossary_id"] = PickedGlossary(picker) }, cancellation.Token, evt => DispatchJobProgressAsync(() =>
                {
                    // The fraction is clamped to 0..1 before scaling. For example, 0.456 becomes
                    // 45.6, which rounds to 46 and shows as "46%". Events without a numeric
                    // progress show 0.
                    var percent = evt["progress"] is JsonValue value && value.TryGetValue<double>(out var fraction) ? Math.Round(Math.Clamp(fraction, 0, 1) * 100) : 0;
                    var completed = evt["items_completed"]?.GetValue<int>() ?? 0;
                    var total = evt["items_total"]?.GetValue<int>() ?? 0;
                    busyText.Text = $"候选 {completed} / {total} · {percent}%";
                }));
                (entries, var cells) = PopulateTermSuggestionRows(result, rows);
                busy.Visibility = Visibility.Collapsed;
                list.Visibility = Visibility.Visible;
                // With no suggestions, the primary button stays disabled and the row cells are set
                // to disabled.
                dialog.IsPrimaryButtonEnabled = entries.Count > 0;
                SetDialogCells(cells, entries.Count > 0);
            }
            catch (Exception ex) { busy.Visibility = Visibility.Collapsed; error.Text = ex.Message; }
        };

        string? addedTo = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Once terms have been added, a further click does no more work and the dialog is
            // allowed to close.
            if (addedTo is not null) return;
            // Only ticked rows with a non-empty source are sent. The target is trimmed, and an
            // empty target is sent as is.
            var includedTerms = entries
                .Where(entry => entry.Enabled.IsChecked == true && entry.Source.Length > 0)
                .Select(entry => new JsonObject { ["source"] = entry.Source, ["target"] = entry.Target.Text.Trim() })
                .ToList();
            if (includedTerms.Count == 0) { error.Text = "请至少选择一个术语。"; args.Cancel = true; return; }
            var terms = new JsonArray();
            foreach (var term in includedTerms) terms.Add(term);
            var deferral = args.GetDeferral();
            try
            {
                var glossaryId = PickedGlossary(picker);
                var added = await backend.CallAsync("glossary_add_terms", new JsonObject { ["document_id"] = documentId, ["glossary_id"] = glossaryId, ["terms"] = terms });
                // The glossary id is read from the backend reply, not from the picker, because the
                // picked value may be null.
                addedTo = Text(added, "glossary_id");
            }
            catch (Exception ex) { error.Text = ex.Message; args.Cancel = true; }
            finally { deferral.Complete(); }
        };
        await ShowDialogAsync(dialog);
        // Cancelling after the dialog closes stops a suggestion job that is still running when the
        // user closes early.
        cancellation.Cancel();
        if (addedTo is not null) await ReloadAsync(documentId);
        return addedTo;
    }

    /// <summary>
    /// Searches the source and translated text of all documents. Picking a hit opens that document
    /// if needed and jumps to the hit's page.
    /// </summary>
    private async Task LibrarySearchAsync()
    {
        JsonObject? target = null;
        var query = new TextBox { PlaceholderText = "在全部文档的原文和译文中搜索，例如报警码、参数名或术语", FontSize = 15 };
        var results = new ListView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, Height = 400 };
        var note = new TextBlock { FontSize = 11, Opacity = 0.65, Text = "输入至少 2 个字符后按回车。首次搜索会读取每份 PDF 的文字，之后会快很多。" };
        var searchButton = new Button { Content = "搜索" };
        var searchRow = new Grid { ColumnSpacing = 8 };
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(searchButton, 1);
        searchRow.Children.Add(query);
        searchRow.Children.Add(searchButton);
        var panel = new StackPanel { Width = 680, Spacing = 10 };
        panel.Children.Add(searchRow);
        panel.Children.Add(results);
        panel.Children.Add(note);
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "搜索全部文档", Content = panel, CloseButtonText = "关闭" };
        dialog.Resources["ContentDialogMaxWidth"] = 760d;
        // Each search gets a new generation number, so a reply that arrives after a newer search
        // started is dropped instead of overwriting newer results.
        var generation = 0;
        async Task RunSearch()
        {
            var text = query.Text.Trim();
            // The counter goes up before the length check, so even a too-short query makes any
            // search still in flight stale.
            var current = ++generation;
            if (text.Length < 2) { note.Text = "请至少输入两个字符。"; return; }
            note.Text = "正在读取文档文字并搜索…";
            JsonNode? response;
            try { response = await backend.CallAsync("library_search", new JsonObject { ["query"] = text }); }
            catch (Exception ex) { if (current == generation) note.Text = ex.Message; return; }
            if (current != generation) return;
            var items = response?["results"] as JsonArray ?? [];
            var rows = new List<LibrarySearchRow>();
            foreach (var node in items)
            {
                var hit = node as JsonObject ?? [];
                // Hits without a document_id or a page are skipped, because there would be nothing
                // to jump to.
                if (Text(hit, "document_id") != "" && hit["page"]?.GetValue<int>() is not null) rows.Add(new(hit));
            }
            results.ItemsSource = rows;
            note.Text = rows.Count == 0 ? "没有找到匹配的原文或译文。确认定位稿已经覆盖该页后会更完整。" : $"找到 {rows.Count} 处匹配。";
        }
        query.KeyDown += async (_, e) => { if (e.Key == global::Windows.System.VirtualKey.Enter) { e.Handled = true; await RunSearch(); } };
        searchButton.Click += async (_, _) => await RunSearch();
        // Storing the hit and hiding the dialog lets the code after ShowDialogAsync do the
        // navigation.
        results.ItemClick += (_, e) => { if (e.ClickedItem is LibrarySearchRow row) { target = row.Value; dialog.Hide(); } };
        await ShowDialogAsync(dialog);
        if (target is null) return;
        // If the hit's document is no longer in the loaded list, the search ends without
        // navigating.
        var document = documents.OfType<JsonObject>().FirstOrDefault(value => Text(value, "id") == Text(target, "document_id"));
        if (document is null) return;
        if (Text(selected, "id") != Text(document, "id")) await OpenAsync(document);
        // Out-of-range pages are clamped to the document's page range, and a missing page becomes
        // 1. For example, page 250 in a 200-page document becomes 200.
        var found = Math.Clamp(target["page"]?.GetValue<int>() ?? 1, 1, (int)page.Maximum);
        // Switches to mode index 1 only when the hit is in the translation and a reading exists to
        // show it.
        if (Flag(target, "in_translation") && HasReading) mode.SelectedIndex = 1;
        page.Value = found;
        JumpToPage(found);
        UpdateNavigationPage();
    }

    private async Task ExportTranslationAsync(string kind)
    {
        if (!ReadingExportAvailable) return;
        var id = Text(selected!, "id");
        // The base name is the document name without its extension plus a suffix that depends on
        // kind, which is either bilingual or not.
        var baseName = Path.GetFileNameWithoutExtension(Text(selected!, "name")) + (kind == "bilingual" ? "-双语" : "-译文");
        var path = await PickSavePathAsync(baseName, "PDF 文档", ".pdf");
        // Availability is checked again because a translation or another export may have started
        // while the picker was open.
        if (path is null || !ReadingExportAvailable) return;
        using var cancellation = new CancellationTokenSource();
        // Setting exportCancellation before UpdateDocumentState makes the export count as running,
        // so ReadingExportAvailable turns false and further exports are blocked.
        exportCancellation = cancellation;
        UpdateDocumentState();
        exportCancel.Visibility = Visibility.Visible;
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = true;
        status.Text = "正在准备导出…";
        try
        {
            var result = await backend.ExportReadingAsync(id, kind, path,
                evt => DispatchJobProgressAsync(() =>
                {
                    // Progress from an export that was cancelled or replaced is ignored, so it
                    // cannot change the bar or the status of a newer one.
                    if (!ReferenceEquals(exportCancellation, cancellation) || cancellation.IsCancellationRequested) return;
                    if (evt["progress"] is JsonValue value && value.TryGetValue<double>(out var fraction))
                    {
                        progress.IsIndeterminate = false;
                        // The bar leaves indeterminate mode at the first numeric progress value.
                        // For example, 0.25 shows as 25.
                        progress.Value = fraction * 100;
                    }
                    var message = Text(evt, "message");
                    if (message != "") status.Text = message;
                }),
                cancellation.Token);
            // A message from the backend takes priority. Otherwise the status names the saved
            // path.
            status.Text = Text(result, "message") is { Length: > 0 } text ? text : "PDF 已导出到 " + path;
        }
        catch (OperationCanceledException) { status.Text = "导出已取消。"; }
        finally
        {
            // Runs on success, cancellation and error alike, so the cancel button and the progress
            // bar never stay visible. Errors other than cancellation still propagate after this
            // cleanup.
            exportCancellation = null;
            exportCancel.Visibility = Visibility.Collapsed;
            progress.Visibility = Visibility.Collapsed;
            UpdateDocumentState();
        }
    }

    // One background check per session, shown on the update entry; startup checks
    // can be switched off.
    private async Task CheckStartupUpdatesAsync()
    {
        // The flag is set before the first await, so a second call made while the check runs
        // returns at once.
        if (startupUpdateChecked || windowClosed) return;
        startupUpdateChecked = true;
        if (!UpdatePreferences.AutomaticallyCheck(backend.DataRoot)) { RefreshUpdateEntry("disabled"); return; }
        try
        {
            var snapshot = await backend.CallAsync("update_check");
            // Polls every 500 ms while the backend reports checking, and stops as soon as the
            // window closes.
            while (!windowClosed && Text(snapshot, "state") == "checking")
            {
                await Task.Delay(500);
                if (!windowClosed) snapshot = await backend.CallAsync("update_status");
            }
            if (windowClosed) return;
            RefreshUpdateEntry(Text(snapshot, "state"));
            // The preference is read again because it may have been switched off during polling.
            // The update dialog opens only when none is already open.
            if (Text(snapshot, "state") == "available" && !updatesDialogOpen && UpdatePreferences.AutomaticallyCheck(backend.DataRoot)) await ShowUpdatesAsync();
        }
        catch { if (!windowClosed) RefreshUpdateEntry("error"); }
    }

    /// <summary>
    /// True while anything is running that an update install should not interrupt: translation,
    /// export, assistant or annotation work, loading, page binding, settings or literature opening,
    /// or more than one active UI operation.
    /// </summary>
    private bool UpdateInstallBusy => translationCancellation != null || translationPreparing
        || exportCancellation != null || assistantPanel.IsBusy || annotationsPanel.IsBusy
        || loading || bindingPages || settingsOpening || literatureOpening
        || activeUiOperations > 1 || settingsOverlay is { IsBusy: true };
}
