/*
 * Builds the annotation tab: a toolbar of markup, note, bookmark and export buttons sits above a
 * status line and a list of the bound document's annotations. The data arrives as a backend
 * response carrying source_sha256 and an annotations array. Apply stores both and re-renders,
 * whether the response comes from LoadAsync, from the panel's own create, edit and delete calls,
 * or from Accept after another caller changed annotations. Each finished change raises
 * StepCompleted with the before and after JSON, and AnnotationsChanged with the new hash and list.
 * A revision counter discards load results that arrive after a newer bind or change.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PageBridge.Windows;

/// <summary>The 笔记 tab of the reading inspector: the bound document's annotations and bookmarks.</summary>
internal sealed class AnnotationsPanel : Grid, IDisposable
{
    private static readonly Brush Transparent = new SolidColorBrush(Colors.Transparent);
    private static readonly Brush Marked = new SolidColorBrush(global::Windows.UI.Color.FromArgb(35, 10, 132, 255));
    private readonly BackendClient backend;
    private readonly Func<ContentDialog, Task<ContentDialogResult>> showDialog;
    private readonly Action<int> navigate;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Button highlight = Tool("highlight", "高亮"), underline = Tool("underline", "下划线");
    private readonly Button note = Tool("note", "添加笔记"), bookmark = Tool("bookmark", "书签");
    private readonly DropDownButton export = new()
    { Content = "导出", FontSize = 12, MinHeight = 0, Height = 30, Padding = new(8, 0, 8, 0) };
    private readonly TextBlock status = Text("", 11, .65);
    private readonly TextBlock empty = Text("", 12, .6);
    private readonly ListView list = new()
    { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, Background = Transparent, Padding = new(0, 0, 0, 10) };
    /// <summary>
    /// The annotations array of the latest response; Render and UpdateControls both read it.
    /// </summary>
    private JsonArray items = [];
    private string documentId = "", hash = "";
    /// <summary>
    /// revision grows on each bind to a new id, on each Apply and on dispose. busy is a counter
    /// rather than a flag because a load and a call can overlap.
    /// </summary>
    private int currentPage, revision, busy;
    private bool selectionAvailable, disposed;

    public event Action<string, JsonArray>? AnnotationsChanged;
    public event Action<string, string, AnnotationStep>? StepCompleted;

    public bool IsBusy => busy > 0;

    public AnnotationsPanel(BackendClient backend, Func<ContentDialog, Task<ContentDialogResult>> showDialog, Action<int> navigate,
        Func<string, Task> addMarkup, Func<Task> addNote, Func<Task> toggleBookmark, Func<string, string, Task> export)
    {
        this.backend = backend;
        this.showDialog = showDialog;
        this.navigate = navigate;
        // Rows: the toolbar header, the status line, then the list and the empty message sharing
        // the star row.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            RowDefinitions.Add(new() { Height = height });
        highlight.Click += async (_, _) => await Run(() => addMarkup("highlight"));
        underline.Click += async (_, _) => await Run(() => addMarkup("underline"));
        note.Click += async (_, _) => await Run(addNote);
        bookmark.Click += async (_, _) => await Run(toggleBookmark);
        var menu = new MenuFlyout();
        foreach (var (title, kind) in new[] { ("导出批注 PDF", "pdf"), ("导出 Markdown 笔记", "markdown") })
        {
            var item = new MenuFlyoutItem { Text = title };
            // hash is read when the item is clicked, not when the menu is built, so the export
            // always gets the latest source hash.
            item.Click += async (_, _) => await Run(() => export(kind, hash));
            menu.Items.Add(item);
        }
        this.export.Flyout = menu;
        AutomationProperties.SetName(this.export, "导出批注");
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var tool in new[] { highlight, underline, note, bookmark }) tools.Children.Add(tool);
        var header = new Grid { Padding = new(10, 8, 10, 4) };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(tools);
        SetColumn(this.export, 1);
        header.Children.Add(this.export);
        Children.Add(header);
        status.Margin = new(12, 0, 12, 6);
        status.MaxLines = 3;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        SetRow(status, 1);
        Children.Add(status);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Both the row and its body carry the page as Tag, so the pattern matches whichever
        // element arrives as ClickedItem.
        list.ItemClick += (_, e) => { if (e.ClickedItem is FrameworkElement { Tag: int page }) navigate(page); };
        AutomationProperties.SetAutomationId(list, "AnnotationList");
        empty.Margin = new(24);
        empty.TextAlignment = TextAlignment.Center;
        empty.VerticalAlignment = VerticalAlignment.Center;
        SetRow(list, 2);
        SetRow(empty, 2);
        Children.Add(list);
        Children.Add(empty);
        Render();
    }

    /// <summary>
    /// Switching to another id clears the hash and list at once and bumps revision, so a load still
    /// pending for the old document is dropped; the same id only updates the page and reloads.
    /// </summary>
    public Task BindAsync(string id, int page)
    {
        if (disposed) return Task.CompletedTask;
        currentPage = Math.Max(0, page);
        if (id != documentId)
        {
            documentId = id;
            hash = "";
            items = [];
            revision++;
            status.Text = "";
            Render();
        }
        return LoadAsync();
    }

    public Task RefreshAsync() => LoadAsync();

    public void SetCurrentPage(int page)
    {
        currentPage = Math.Max(0, page);
        UpdateControls();
    }

    public void SetSelectionAvailable(bool available)
    {
        selectionAvailable = available;
        UpdateControls();
    }

    /// <summary>
    /// Returns false without touching anything when the panel is disposed, unbound or showing a
    /// different document.
    /// </summary>
    public bool Accept(string id, JsonNode? response, string message)
    {
        if (disposed || id.Length == 0 || id != documentId) return false;
        Apply(response, message);
        AnnotationsChanged?.Invoke(hash, items);
        return true;
    }

    /// <summary>
    /// Returns false only when the panel is unbound or disposed, or the dialog was cancelled; a
    /// save that completes after the document changed still returns true but is not applied.
    /// </summary>
    public async Task<bool> CreateNoteAsync(JsonObject draft)
    {
        if (disposed || documentId.Length == 0) return false;
        var text = await AskNoteAsync("添加笔记", Text(draft, "selected_text"), Text(draft, "note"), true);
        if (text is null || disposed) return false;
        var annotation = (JsonObject)draft.DeepClone();
        annotation["note"] = text;
        var id = documentId;
        // Because the response carries the whole list, the new annotation is found as the last
        // returned entry whose id was not here before saving.
        var known = items.Select(a => Text(a, "id")).ToHashSet();
        var response = await CallAsync("save_annotation", new JsonObject { ["annotation"] = annotation });
        if (disposed || id != documentId) return true;
        // If no new id appears, added is null, and with before also null Finish records no step.
        var added = Clone(response?["annotations"]?.AsArray().LastOrDefault(a => !known.Contains(Text(a, "id"))));
        Finish(id, response, null, added, "已添加笔记");
        return true;
    }

    public async Task EditAnnotationAsync(string id)
    {
        if (disposed) return;
        if (Find(id) is not { } before) { status.Text = "这条批注已不存在"; return; }
        // Note text is required only for note-kind annotations, so a highlight's note can be
        // cleared to empty.
        var text = await AskNoteAsync("编辑笔记", Text(before, "selected_text"), Text(before, "note"), Text(before, "kind") == "note");
        // An unchanged text sends nothing.
        if (text is null || disposed || text == Text(before, "note")) return;
        var annotation = Clone(before)!;
        annotation["note"] = text;
        var document = documentId;
        var response = await CallAsync("update_annotation", new JsonObject { ["annotation"] = annotation });
        if (disposed || document != documentId) return;
        // Prefers the server's copy of the annotation and falls back to the edited local clone if
        // the id is missing from the response.
        var after = Clone(response?["annotations"]?.AsArray().FirstOrDefault(a => Text(a, "id") == id)) ?? Clone(annotation);
        Finish(document, response, before, after, "已更新笔记");
    }

    public async Task<bool> DeleteAnnotationAsync(string id)
    {
        if (disposed) return false;
        if (Find(id) is not { } before) { status.Text = "这条批注已不存在"; return false; }
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot, Title = "删除批注？", PrimaryButtonText = "删除", CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            Content = Text("将删除第 " + (Page(before) + 1) + " 页的" + AnnotationStep.KindName(Text(before, "kind")) + "。", 13)
        };
        if (await showDialog(dialog) != ContentDialogResult.Primary || disposed) return false;
        var document = documentId;
        var response = await CallAsync("delete_annotation", new JsonObject { ["annotation_id"] = id });
        if (disposed || document != documentId) return false;
        Finish(document, response, before, null, "批注已删除");
        return true;
    }

    /// <summary>
    /// disposed is set before Cancel so the OperationCanceledException filters in LoadAsync and Run
    /// already see it and swallow the cancellation.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        revision++;
        lifetime.Cancel();
        lifetime.Dispose();
        list.Items.Clear();
    }

    private async Task LoadAsync()
    {
        if (disposed || documentId.Length == 0) return;
        var id = documentId;
        // The token is compared with revision after the await; a bind, an Apply or a dispose in
        // between makes this result stale.
        var token = ++revision;
        busy++;
        status.Text = "正在加载批注…";
        try
        {
            var response = await backend.CallAsync("annotations", new JsonObject { ["document_id"] = id }, lifetime.Token);
            if (!disposed && token == revision) Apply(response, null);
        }
        catch (Exception error) when (error is BackendException or InvalidOperationException)
        {
            if (!disposed && token == revision) status.Text = error.Message;
        }
        catch (OperationCanceledException) when (disposed) { }
        finally
        {
            busy--;
            // Re-enables export once the count drops, since it requires no call in flight.
            if (!disposed) UpdateControls();
        }
    }

    /// <summary>
    /// Stamps the current document id and hash onto the request and counts it as busy while it
    /// runs; errors propagate to the caller.
    /// </summary>
    private async Task<JsonNode?> CallAsync(string method, JsonObject request)
    {
        request["document_id"] = documentId;
        request["source_sha256"] = hash;
        busy++;
        UpdateControls();
        try { return await backend.CallAsync(method, request, lifetime.Token); }
        finally
        {
            busy--;
            if (!disposed) UpdateControls();
        }
    }

    private void Finish(string id, JsonNode? response, JsonObject? before, JsonObject? after, string message)
    {
        // Apply runs first so StepCompleted carries the hash from the new response rather than the
        // one that was sent.
        Apply(response, message);
        if (before is not null || after is not null) StepCompleted?.Invoke(id, hash, new AnnotationStep(before, after));
        AnnotationsChanged?.Invoke(hash, items);
    }

    private void Apply(JsonNode? response, string? message)
    {
        // Bumping revision here also discards any load that started before this change.
        revision++;
        hash = Text(response, "source_sha256");
        // A missing hash yields an empty string, which keeps export disabled, and a missing or
        // non-array annotations field yields an empty list.
        items = response?["annotations"] as JsonArray ?? [];
        status.Text = message ?? (items.Count == 0 ? "" : "共 " + items.Count + " 条批注");
        Render();
    }

    /// <summary>
    /// Only backend and invalid-operation errors reach the status line; cancellation is swallowed
    /// only after dispose, and anything else propagates out of the click handler.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (disposed) return;
        try { await action(); }
        catch (Exception error) when (error is BackendException or InvalidOperationException)
        {
            if (!disposed) status.Text = error.Message;
        }
        catch (OperationCanceledException) when (disposed) { }
    }

    /// <summary>
    /// Returns the trimmed text, or null when cancelled. When required is set, Save stays disabled
    /// while the box holds only whitespace; for example, an initial value of two spaces starts it
    /// disabled.
    /// </summary>
    private async Task<string?> AskNoteAsync(string title, string quote, string initial, bool required)
    {
        var box = new TextBox
        {
            Text = initial, PlaceholderText = "写下笔记", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MaxLength = 4000, Height = 160
        };
        var content = new StackPanel { Spacing = 10, Width = 420 };
        if (Compact(quote) is { Length: > 0 } excerpt)
            content.Children.Add(new TextBlock { Text = excerpt, FontSize = 12, Opacity = .7, MaxLines = 3, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });
        content.Children.Add(box);
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot, Title = title, Content = content, PrimaryButtonText = "保存", CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = !required || initial.Trim().Length > 0
        };
        if (required) box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
        box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        return await showDialog(dialog) == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }

    private void Render()
    {
        list.Items.Clear();
        // Builds rows from the last array entry to the first, so the list shows the array in
        // reverse order.
        for (int i = items.Count - 1; i >= 0; i--)
            if (items[i] is JsonObject item) list.Items.Add(Row(item));
        empty.Text = documentId.Length == 0 ? "打开文档后，可在这里查看批注。" : "还没有批注。选中文字后可添加高亮、下划线或笔记，也可为当前页添加书签。";
        empty.Visibility = list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateControls();
    }

    private ListViewItem Row(JsonObject item)
    {
        string id = Text(item, "id"), kind = AnnotationStep.KindName(Text(item, "kind"));
        int page = Page(item);
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        head.Children.Add(ReaderIcons.Make(Text(item, "kind"), 13));
        var name = Text(kind, 12);
        name.FontWeight = FontWeights.SemiBold;
        head.Children.Add(name);
        head.Children.Add(Text("第 " + (page + 1) + " 页", 11, .6));
        // The page also goes on the body, because ItemClick matches on the Tag of the clicked
        // element.
        var body = new StackPanel { Spacing = 4, Tag = page };
        body.Children.Add(head);
        if (Compact(Text(item, "selected_text")) is { Length: > 0 } quote)
        {
            var excerpt = Text(quote, 12, .75);
            excerpt.MaxLines = 2;
            excerpt.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(excerpt);
        }
        if (Text(item, "note").Trim() is { Length: > 0 } remark) body.Children.Add(Text(remark, 12));
        var menu = new MenuFlyout();
        var edit = new MenuFlyoutItem { Text = "编辑笔记…" };
        edit.Click += async (_, _) => await Run(() => EditAnnotationAsync(id));
        var remove = new MenuFlyoutItem { Text = "删除" };
        remove.Click += async (_, _) => await Run(() => DeleteAnnotationAsync(id));
        menu.Items.Add(edit);
        menu.Items.Add(remove);
        var row = new ListViewItem
        {
            Content = body, Tag = page, ContextFlyout = menu, Padding = new(12, 8, 12, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(row, kind + "，第 " + (page + 1) + " 页");
        return row;
    }

    private void UpdateControls()
    {
        if (disposed) return;
        bool bound = documentId.Length > 0;
        highlight.IsEnabled = underline.IsEnabled = bound && selectionAvailable;
        note.IsEnabled = bookmark.IsEnabled = bound;
        export.IsEnabled = bound && !IsBusy && hash.Length > 0 && items.Count > 0;
        // A page counts as bookmarked only if it has a bookmark annotation with no regions and
        // without the cloud-sync tag. For example, a synced bookmark on page 3 leaves the button
        // unmarked there, so clicking it adds rather than removes.
        bool marked = items.Any(a => Text(a, "kind") == "bookmark" && Page(a) == currentPage
            && (a?["regions"]?.AsArray().Count ?? 0) == 0
            && !(a?["tags"]?.AsArray().Any(t => t?.GetValue<string>() == CloudTagManager.Tag) ?? false));
        bookmark.Background = marked ? Marked : Transparent;
        var tip = marked ? "移除当前页书签" : "为当前页添加书签";
        ToolTipService.SetToolTip(bookmark, tip);
        AutomationProperties.SetName(bookmark, tip);
    }

    private JsonObject? Find(string id) => items.OfType<JsonObject>().FirstOrDefault(a => Text(a, "id") == id);

    private static JsonObject? Clone(JsonNode? node) => node?.DeepClone() as JsonObject;

    /// <summary>
    /// A null separator array splits on any whitespace, so "a\n  b" becomes "a b".
    /// </summary>
    private static string Compact(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A missing page reads as 0, the first page.
    /// </summary>
    private static int Page(JsonNode? node) => node?["page"]?.GetValue<int>() ?? 0;

    private static string Text(JsonNode? node, string key) => node?[key]?.GetValue<string>() ?? "";

    private static TextBlock Text(string text, double size, double opacity = 1) =>
        new() { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.Wrap };

    private static Button Tool(string glyph, string tip)
    {
        var button = new Button
        {
            Content = ReaderIcons.Make(glyph, 15), Width = 32, Height = 30, MinWidth = 0, MinHeight = 0, Padding = new(0),
            Background = Transparent, BorderThickness = new(0), CornerRadius = new(5)
        };
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        return button;
    }
}
