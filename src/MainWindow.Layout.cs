/*
 * Builds the main window's control tree in code and holds the small helpers it needs. BuildLayout
 * fills the root grid with a sidebar in column 0 and, in column 1, the empty-library view and a
 * workspace of toolbar, reader area and status bar, then wires drag-and-drop, Ctrl+wheel zoom and
 * theme updates. Order matters within it: the mode segments and reading tools must exist before
 * BuildToolbar places them. The rest supplies themed brushes, the Tool button factory, number and
 * size formatting, glossary conflict detection, update-entry text, the glossary manager dialog and
 * the term-suggestion rows.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Stays collapsed until RefreshUpdateEntry first reports a state.
    /// </summary>
    private readonly Button updateEntry = new() { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, BorderThickness = new(0), MinHeight = 0, Padding = new(7, 5, 7, 5), FontSize = 11 };

    // Theme

    private bool Dark => root.ActualTheme == ElementTheme.Dark;
    /// <summary>
    /// Each call returns a new opaque brush; nothing here shares or caches brush instances.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Color.FromArgb(255, r, g, b));
    private SolidColorBrush BarBrush => Dark ? Brush(32, 32, 32) : Brush(250, 250, 250);
    private SolidColorBrush LineBrush => Dark ? Brush(58, 58, 58) : Brush(222, 222, 222);
    private static SolidColorBrush Clear => new(Colors.Transparent);
    private static SolidColorBrush Blue => Brush(10, 132, 255);

    private static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    /// <summary>
    /// Builds a flat icon button with optional text; the tooltip also serves as the accessible
    /// name, and clicks run the action through Attempt.
    /// </summary>
    private Button Tool(string glyph, string? text, string tooltip, Func<Task> action)
    {
        var content = Row(ReaderIcons.Make(glyph, 16));
        if (text is not null) content.Children.Add(new TextBlock { Text = text, FontSize = 12 });
        var button = new Button { Content = content, Background = Clear, BorderThickness = new(0), MinWidth = 0, MinHeight = 0, Padding = new(7, 5, 7, 5), CornerRadius = new(5) };
        ToolTipService.SetToolTip(button, tooltip);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, tooltip);
        button.Click += async (_, _) => await Attempt(action);
        return button;
    }

    /// <summary>
    /// Falls back to the code itself when the lookup yields no name.
    /// </summary>
    private static string LanguageName(string code) =>
        Languages.FirstOrDefault(language => language.Code == code).Name ?? code;

    /// <summary>
    /// Parses the node's text with the invariant culture, so "1.5e3" gives 1500 regardless of the
    /// system locale; a missing key or unparsable text gives 0.
    /// </summary>
    private static double Number(JsonNode? node, string key) =>
        double.TryParse(node?[key]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Uses binary thresholds. Example: 1536 gives "1.5 KB", and 3,221,225,472 gives "3 GB" because
    /// the format drops trailing zeros; null and negative sizes give the unknown-size text.
    /// </summary>
    internal static string Bytes(long? bytes) => bytes switch
    {
        null or < 0 => "未知大小",
        < 1024 => $"{bytes} B",
        < 1048576 => $"{bytes / 1024.0:0.#} KB",
        < 1073741824 => $"{bytes / 1048576.0:0.#} MB",
        _ => $"{bytes / 1073741824.0:0.##} GB"
    };

    // Source terms written with different targets; the last line wins when translating.
    internal static List<string> GlossaryConflicts(string text)
    {
        // Source terms compare case-insensitively, so "Drive" and "drive" count as the same term;
        // targets compare exactly.
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var conflicts = new List<string>();
        foreach (var line in GlossaryText(text).Split('\n').Select(line => line.Trim()))
        {
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // A line containing a tab splits on its first tab, otherwise on its first '=';
            // splitting into at most two parts lets the target contain the separator, so "a = b =
            // c" maps "a" to "b = c", and a line with no separator gets an empty target.
            var parts = line.Split(line.Contains('\t') ? '\t' : '=', 2);
            var source = parts[0].Trim();
            var target = parts.Length > 1 ? parts[1].Trim() : "";
            // Each term is reported once, spelled as on its first conflicting line. Example:
            // "drive=A" then "Drive=B" gives ["Drive"]; repeating the same target is not a
            // conflict.
            if (targets.TryGetValue(source, out var earlier) && earlier != target &&
                !conflicts.Contains(source, StringComparer.OrdinalIgnoreCase)) conflicts.Add(source);
            targets[source] = target;
        }
        return conflicts;
    }

    // Layout: root column 0 is the sidebar, column 1 the empty library, the workspace and the settings overlay.

    private void BuildLayout()
    {
        Content = interactionHost;
        interactionHost.Content = root;
        // The sidebar column has a fixed 252-pixel width; everything else takes the star column.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(252) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(BuildSidebar());
        BuildEmptyLibrary();
        // The empty-library view and the workspace share column 1, with the workspace added later
        // and so drawn above it.
        Grid.SetColumn(emptyLibrary, 1);
        root.Children.Add(emptyLibrary);
        Grid.SetColumn(workspace, 1);
        root.Children.Add(workspace);
        // Toolbar goes in row 0, the reader area in row 1 and the status bar in row 3; row 2 is
        // auto-sized.
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            workspace.RowDefinitions.Add(new RowDefinition { Height = height });

        // The mode combo and the segmented buttons show the same three modes; each button only
        // sets the combo's SelectedIndex.
        foreach (var name in new[] { "原文", "对照", "译文" }) mode.Items.Add(name);
        mode.SelectedIndex = 0;
        foreach (var item in new[] { "适合宽度", "50%", "75%", "100%", "125%", "150%", "200%", "300%" }) zoom.Items.Add(item);
        zoom.SelectedIndex = 0;
        var segments = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var name in new[] { "原文", "对照", "译文" })
        {
            // The index is read before the button is added, so the buttons map to 0, 1 and 2 in
            // combo order.
            int index = modeButtons.Count;
            var button = new Button { Content = name, FontSize = 12, MinWidth = 0, MinHeight = 0, Padding = new(10, 3, 10, 3), BorderThickness = new(0), CornerRadius = new(5) };
            button.Click += (_, _) => mode.SelectedIndex = index;
            modeButtons.Add(button);
            segments.Children.Add(button);
        }
        // Must be set before BuildToolbar, which uses it with a null-forgiving operator.
        modeSegments = new Border { Child = segments, Padding = new(2), CornerRadius = new(7) };

        highlightTool = Tool("highlight", null, "高亮选中文字", () => AddAnnotationAsync("highlight"));
        underlineTool = Tool("underline", null, "给选中文字加下划线", () => AddAnnotationAsync("underline"));
        notesTool = Tool("notes", null, "笔记", () => ToggleInspectorAsync("notes"));
        assistantTool = Tool("sparkles", null, "助手", () => ToggleInspectorAsync("assistant"));
        // The bookmark and the two search buttons are not kept in fields; all seven tools enter
        // readingTools before BuildToolbar places that panel.
        foreach (var tool in new[] { highlightTool, underlineTool, Tool("bookmark", null, "给当前页加书签", ToggleBookmarkAsync), notesTool, assistantTool,
            Tool("search", null, "在文档中搜索（Ctrl+F）", () => { ShowDocumentSearch(); return Task.CompletedTask; }),
            Tool("books", null, "搜索全部文档", LibrarySearchAsync) })
            readingTools.Children.Add(tool);
        workspace.Children.Add(BuildToolbar());

        originalPages = new ContinuousPdfPane(backend);
        // Only the original pane receives the continuous page viewer's scroll view; the translated
        // pane gets the empty-translation overlay in its row 1.
        leftPane = MakePDFPane("原文", originalLanguage, originalPages.Scroll);
        rightPane = MakePDFPane("译文", translatedLanguage);
        Grid.SetRow(emptyTranslation, 1);
        rightPane.Children.Add(emptyTranslation);
        reader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        reader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(rightPane, 1);
        reader.Children.Add(leftPane);
        reader.Children.Add(rightPane);
        // The page navigation sits in an auto column to the left of the two equal-width reader
        // panes.
        readerArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        readerArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        readerArea.Children.Add(pageNavigation);
        Grid.SetColumn(reader, 1);
        readerArea.Children.Add(reader);
        Grid.SetRow(readerArea, 1);
        workspace.Children.Add(readerArea);
        InitializeReadingWorkspace();
        InitializeStructuredReading();
        workspace.Children.Add(BuildStatusBar());

        root.AllowDrop = true;
        // The drag is offered as a copy only when it carries storage items; otherwise the
        // operation is left unset.
        root.DragOver += (_, e) => { if (e.DataView.Contains(StandardDataFormats.StorageItems)) e.AcceptedOperation = DataPackageOperation.Copy; };
        root.Drop += Drop;
        // Registered with handledEventsToo set, so Ctrl+wheel still reaches root after an inner
        // scroll viewer handles the wheel. Only the sign of the delta is used, so each event zooms
        // by exactly ±0.1, and only while a document is selected.
        root.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(async (_, e) =>
        {
            if (selected is null || !e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control)) return;
            e.Handled = true;
            await Attempt(() => HandleZoomWheel(Math.Sign(e.GetCurrentPoint(root).Properties.MouseWheelDelta) * .1));
        }), true);
        // The theme is applied on each theme change, when root loads, and once right away for the
        // initial build.
        root.ActualThemeChanged += (_, _) => ApplyTheme();
        root.Loaded += (_, _) => ApplyTheme();
        ApplyTheme();
        UpdateDocumentState();
    }

    private Grid BuildSidebar()
    {
        var sidebar = new Grid { Padding = new(10, 10, 10, 8), RowSpacing = 8 };
        // Rows: search, scrollable filters, library header, the star-sized library list, and the
        // bottom actions.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            sidebar.RowDefinitions.Add(new RowDefinition { Height = height });
        sidebar.Children.Add(search);
        var folderHeader = new Grid();
        folderHeader.Children.Add(new TextBlock { Text = "文件夹", FontSize = 11, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center });
        var newFolder = Tool("plus", null, "新建文件夹", CreateFolderAsync);
        newFolder.HorizontalAlignment = HorizontalAlignment.Right;
        folderHeader.Children.Add(newFolder);
        var filters = new StackPanel { Spacing = 4 };
        filters.Children.Add(navigationRows);
        filters.Children.Add(folderHeader);
        filters.Children.Add(folderRows);
        // Caps the navigation and folder lists so a long folder list scrolls instead of squeezing
        // the library.
        var filterScroll = new ScrollViewer { Content = filters, MaxHeight = 330 };
        Grid.SetRow(filterScroll, 1);
        sidebar.Children.Add(filterScroll);

        var sort = new MenuFlyout();
        foreach (var (name, value) in new[] { ("最近打开", "recent"), ("名称 A–Z", "name"), ("名称 Z–A", "nameDescending"), ("最早导入", "oldest"), ("页数最多", "pages"), ("最近导入", "imported") })
        {
            // The item matching the current sortOrder starts checked; picking one stores the new
            // order and refreshes the list.
            var item = new RadioMenuFlyoutItem { Text = name, GroupName = "sort", IsChecked = value == sortOrder };
            item.Click += (_, _) => { sortOrder = value; RefreshList(); };
            sort.Items.Add(item);
        }
        // The button's own action does nothing; clicking it opens the attached sort menu.
        var sortButton = Tool("down", null, "排序", () => Task.CompletedTask);
        sortButton.Flyout = sort;
        sortButton.HorizontalAlignment = HorizontalAlignment.Right;
        var libraryHeader = new Grid();
        libraryCaption.VerticalAlignment = VerticalAlignment.Center;
        libraryHeader.Children.Add(libraryCaption);
        libraryHeader.Children.Add(sortButton);
        Grid.SetRow(libraryHeader, 2);
        sidebar.Children.Add(libraryHeader);
        Grid.SetRow(library, 3);
        sidebar.Children.Add(library);

        var bottom = new StackPanel { Spacing = 2 };
        bottom.Children.Add(Row(Tool("plus", "导入", "导入 PDF（Ctrl+O）", ImportPdfAsync), Tool("globe", null, "搜索在线文献", LiteratureSearchAsync), Tool("settings", null, "设置（Ctrl+,）", SettingsAsync)));
        updateEntry.Click += async (_, _) => await Attempt(ShowUpdatesAsync);
        updateEntry.Background = Clear;
        bottom.Children.Add(updateEntry);
        Grid.SetRow(bottom, 4);
        sidebar.Children.Add(bottom);
        return sidebar;
    }

    private Grid BuildToolbar()
    {
        // A two-row grid: title and actions on top, and below them the reading controls spanning
        // both columns.
        var toolbar = new Grid { Padding = new(12, 8, 12, 8), RowSpacing = 6, ColumnSpacing = 8, BorderThickness = new(0, 0, 0, 1) };
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(title);
        heading.Children.Add(subtitle);
        toolbar.Children.Add(Row(Tool("sidebar", null, "显示或隐藏文档库", () => { ToggleSidebar(); return Task.CompletedTask; }), heading));

        var export = new MenuFlyout();
        foreach (var (name, kind) in new[] { ("导出译文 PDF…", "translated"), ("导出双语 PDF…", "bilingual") })
        {
            var item = new MenuFlyoutItem { Text = name };
            item.Click += async (_, _) => await Attempt(() => ExportTranslationAsync(kind));
            export.Items.Add(item);
        }
        // Export items are re-enabled or disabled each time the menu opens, from
        // ReadingExportAvailable at that moment.
        export.Opening += (_, _) => { foreach (var item in export.Items) item.IsEnabled = ReadingExportAvailable; };
        exportButton.Content = Row(ReaderIcons.Make("copy", 16), new TextBlock { Text = "导出", FontSize = 12 });
        exportButton.Flyout = export;
        var actions = Row(translateButton, exportButton);
        Grid.SetColumn(actions, 1);
        toolbar.Children.Add(actions);

        var reading = Row(Tool("stack", null, "显示或隐藏页面导航", () => { TogglePageNavigation(); return Task.CompletedTask; }),
            Tool("left", null, "上一页", () => ChangePage(-1)), page, pageCount, Tool("right", null, "下一页", () => ChangePage(1)),
            zoom, modeSegments!, Row(new TextBlock { Text = "同步", FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, sync), readingTools);
        // Horizontal-only scrolling lets the long reading toolbar scroll sideways in a narrow
        // window instead of clipping.
        var readingScroll = new ScrollViewer { Content = reading, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled };
        Grid.SetRow(readingScroll, 1);
        Grid.SetColumnSpan(readingScroll, 2);
        toolbar.Children.Add(readingScroll);
        // Added to themedBars, as the status bar is.
        themedBars.Add(toolbar);
        return toolbar;
    }

    private Grid BuildStatusBar()
    {
        var bar = new Grid { Padding = new(14, 5, 14, 5), ColumnSpacing = 12, BorderThickness = new(0, 1, 0, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Each element gets a new auto column, 1 to 4 in this order; status stays in the star
        // column 0.
        foreach (var element in new FrameworkElement[] { progress, exportCancel, selectionCaption, documentStatus })
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(element, bar.ColumnDefinitions.Count - 1);
            element.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(element);
        }
        bar.Children.Add(status);
        // Cancels the running export's token source if there is one and reports that cancelling
        // has begun.
        exportCancel.Click += (_, _) => { exportCancellation?.Cancel(); status.Text = "正在取消导出…"; };
        Grid.SetRow(bar, 3);
        themedBars.Add(bar);
        return bar;
    }

    // Update entry: the state that the start-up check reports; a click opens the update dialog.
    private void RefreshUpdateEntry(string state)
    {
        // The check is recorded first; any state not listed falls through to the up-to-date text.
        RecordUpdateCheck(state);
        var text = state switch
        {
            "available" => "发现新版本，点击查看",
            "ready" => "更新已下载，点击安装",
            "downloading" => "正在下载更新…",
            "disabled" => "自动检查更新已关闭",
            "error" => "暂时无法检查更新",
            "unsupported" => "新版本需要更新 Windows",
            _ => "已是最新版本"
        };
        updateEntry.Content = Row(ReaderIcons.Make(state is "available" or "ready" ? "sparkles" : "info", 14), new TextBlock { Text = text, FontSize = 11 });
        // Only available and ready get the sparkles icon and the blue text; a null foreground uses
        // the button's default.
        updateEntry.Foreground = state is "available" or "ready" ? Blue : null;
        updateEntry.Visibility = Visibility.Visible;
    }

    // Document metadata

    private async Task RenameDocumentAsync(string id, string name)
    {
        // The prompt is prefilled with the name without its extension; a null or empty answer
        // renames nothing.
        var value = await PromptAsync("重命名文档", Path.GetFileNameWithoutExtension(name));
        if (value is { Length: > 0 }) await DocAction(id, "rename_document", value);
    }

    private void ApplySelectedMetadata()
    {
        if (selected is null) return;
        // Swaps in the object with the same id from the current documents list, so title and state
        // reflect refreshed metadata; the old object is kept if none matches.
        selected = documents.OfType<JsonObject>().FirstOrDefault(d => Text(d, "id") == Text(selected, "id")) ?? selected;
        title.Text = Path.GetFileNameWithoutExtension(Text(selected, "name"));
        UpdateDocumentState();
    }

    /// <summary>
    /// The url is cloned because the anchor's node already has a parent and cannot join the new
    /// object as is.
    /// </summary>
    private Task PdfLinkTargetAsync(string? kind, JsonNode? anchor, int page) => new LinkOpener
    {
        owner = this,
        link = new JsonObject { ["kind"] = kind, ["page"] = page, ["url"] = anchor?["url"]?.DeepClone() }
    }.OpenAsync();

    // Glossaries

    private async Task GlossaryManagerAsync(string? preferredId)
    {
        var library = new GlossaryLibrary
        {
            owner = this, initialId = preferredId,
            list = new ListView { SelectionMode = ListViewSelectionMode.Single, Width = 210, Height = 380 },
            message = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap },
            count = new TextBlock { FontSize = 11, Opacity = 0.65, TextWrapping = TextWrapping.Wrap },
            conflicts = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.OrangeRed) },
            nameBox = new TextBox { Header = "名称", MaxLength = 100 },
            textBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, Height = 230, FontSize = 13, PlaceholderText = "servo drive = 伺服驱动器" },
            sourcePicker = LanguagePicker(), targetPicker = LanguagePicker(),
            languages = new TextBlock { FontSize = 11, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center },
            delete = new Button { Content = "删除" }, copy = new Button { Content = "复制" }, export = new Button { Content = "导出" },
            deleteFlyout = new Flyout()
        };
        var confirmDelete = new Button { Content = "删除术语表" };
        confirmDelete.Click += library.Delete;
        library.deleteFlyout.Content = new StackPanel { Spacing = 10, Width = 240, Children = { new TextBlock { Text = "删除后无法恢复，已关联的文档不再使用它。", TextWrapping = TextWrapping.Wrap, FontSize = 12 }, confirmDelete } };
        library.delete.Flyout = library.deleteFlyout;
        var add = new Button { Content = "新建" };
        var import = new Button { Content = "导入…" };
        // Extraction is offered only for a selected document that is not in the trash.
        var extract = new Button { Content = "从文档提取…", IsEnabled = selected is not null && !Flag(selected, "trashed") };
        add.Click += library.Add;
        library.copy.Click += library.Duplicate;
        import.Click += library.Import;
        library.export.Click += library.Export;
        extract.Click += library.Extract;
        library.list.SelectionChanged += library.SelectionChanged;
        library.textBox.TextChanged += library.TextChanged;

        var left = new StackPanel { Spacing = 8, Children = { library.list, Row(add, library.copy, library.delete), Row(import, library.export) } };
        var right = new StackPanel { Spacing = 8, Width = 420 };
        right.Children.Add(library.nameBox);
        right.Children.Add(Row(library.sourcePicker, new TextBlock { Text = "→", VerticalAlignment = VerticalAlignment.Center }, library.targetPicker, library.languages));
        right.Children.Add(new TextBlock { Text = GlossaryHint, FontSize = 11, Opacity = 0.65, TextWrapping = TextWrapping.Wrap });
        right.Children.Add(library.textBox);
        right.Children.Add(library.count);
        right.Children.Add(library.conflicts);
        right.Children.Add(extract);
        right.Children.Add(library.message);
        var content = new Grid { ColumnSpacing = 16 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(left);
        Grid.SetColumn(right, 1);
        content.Children.Add(right);
        library.dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "术语表", Content = content, CloseButtonText = "完成" };
        // Raises the dialog's maximum width so the 210-pixel list and the 420-pixel editor fit
        // side by side.
        library.dialog.Resources["ContentDialogMaxWidth"] = 760d;
        library.dialog.Opened += library.Loaded;
        library.dialog.Closing += library.ClosingAsync;
        await ShowDialogAsync(library.dialog);
        if (library.extracting && selected is not null)
        {
            var added = await TermSuggestionsDialogAsync(library.loadedId);
            if (added is not null) status.Text = "已将所选术语加入术语表";
        }
    }

    /// <summary>
    /// Rebuilds the rows from the result's "terms": a checkbox, the source text in a 220-pixel
    /// column, an editable target in the star column, and the occurrence count. Entries pair each
    /// checkbox with its source and target box; cells collects the checkboxes and target boxes so
    /// SetDialogCells can lock them. With no terms, a placeholder line is shown and both lists come
    /// back empty.
    /// </summary>
    private static (List<(CheckBox Enabled, string Source, TextBox Target)> Entries, List<Control> Cells) PopulateTermSuggestionRows(JsonNode? result, StackPanel rows)
    {
        var entries = new List<(CheckBox Enabled, string Source, TextBox Target)>();
        var cells = new List<Control>();
        rows.Children.Clear();
        foreach (var term in result?["terms"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var row = new Grid { ColumnSpacing = 10 };
            foreach (var width in new[] { GridLength.Auto, new GridLength(220), new GridLength(1, GridUnitType.Star), new GridLength(56) })
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            var check = new CheckBox { IsChecked = true, MinWidth = 0 };
            var target = new TextBox { Text = Text(term, "target"), PlaceholderText = "保留原文" };
            var source = new TextBlock { Text = Text(term, "source"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // A missing count shows as 0.
            var times = new TextBlock { Text = $"{term["count"]?.GetValue<int>() ?? 0} 次", Opacity = 0.6, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(source, 1);
            Grid.SetColumn(target, 2);
            Grid.SetColumn(times, 3);
            foreach (var cell in new FrameworkElement[] { check, source, target, times }) row.Children.Add(cell);
            rows.Children.Add(row);
            entries.Add((check, Text(term, "source"), target));
            cells.Add(check);
            cells.Add(target);
        }
        if (entries.Count == 0) rows.Children.Add(new TextBlock { Text = "没有找到新的候选术语。", Opacity = 0.65 });
        return (entries, cells);
    }

    private static void SetDialogCells(List<Control> cells, bool enabled)
    {
        // Toggles only the controls gathered by PopulateTermSuggestionRows, not the dialog's own
        // buttons.
        foreach (var cell in cells) cell.IsEnabled = enabled;
    }
}

/// <summary>A library search hit shown as one text row of the search dialog.</summary>
internal sealed record LibrarySearchRow(JsonObject Value)
{
    public override string ToString()
    {
        // The page is shown exactly as stored in the hit; unlike the assistant's citations, no one
        // is added.
        var place = $"第 {Value["page"]} 页 · {(Value["in_translation"]?.GetValue<bool>() == true ? "译文" : "原文")}";
        var name = Path.GetFileNameWithoutExtension(Value["document_name"]?.GetValue<string>() ?? "");
        var snippet = Value["snippet"]?.GetValue<string>() ?? "";
        // Produces the file name without its extension (omitted when empty), then the page and
        // side, and the snippet on a second line when there is one.
        return (name.Length > 0 ? name + " · " : "") + place + (snippet.Length > 0 ? "\n" + snippet : "");
    }
}
