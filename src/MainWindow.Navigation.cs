/*
 * Drives the reading view's side panels: it builds the page-thumbnail, outline and bookmark lists
 * for the selected document, keeps their highlight in step with the page box, and colours tabs and
 * tools for the current theme. Annotations come from the backend and are cached in
 * savedAnnotations with their source hash, then passed to the undo history, the original-page view
 * and the bookmark list. Undo and redo replay stored steps through backend calls. Async methods
 * capture selectionGeneration or navigationGeneration and the document id before awaiting, and
 * drop their result if either changed in the meantime. updatingNavigation is held true while lists
 * are rebuilt or reselected and is reset in finally blocks.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;
#pragma warning disable CS1591

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Colours depend on Dark, navigationTab and inspectorKind, so this runs at the end of every
    /// UpdateNavigationDisplay.
    /// </summary>
    private void UpdateReadingTheme()
    {
        pageNavigation.Background = Dark ? Brush(38, 38, 38) : Brush(243, 243, 243);
        pageNavigation.BorderBrush = LineBrush;
        readingInspector.Background = BarBrush;
        readingInspector.BorderBrush = LineBrush;
        ((Grid)readingInspector.Children[0]).BorderBrush = LineBrush;
        for (int i = 0; i < navigationTabs.Count; i++) navigationTabs[i].Background = i == navigationTab ? Dark ? Brush(67, 67, 67) : Brush(255, 255, 255) : Clear;
        // Inspector tab 0 stands for "assistant" and every other index for "notes"; if
        // inspectorKind is neither, no tab is highlighted.
        for (int i = 0; i < inspectorTabs.Count; i++) inspectorTabs[i].Background = inspectorKind == (i == 0 ? "assistant" : "notes") ? Dark ? Brush(67, 67, 67) : Brush(232, 232, 232) : Clear;
        notesTool.Background = inspectorKind == "notes" ? new SolidColorBrush(Color.FromArgb(35, 10, 132, 255)) : Clear;
        assistantTool.Background = inspectorKind == "assistant" ? new SolidColorBrush(Color.FromArgb(35, 10, 132, 255)) : Clear;
    }

    /// <summary>
    /// Tab 0 shows thumbnails, tab 1 the outline and tab 2 bookmarks.
    /// </summary>
    private void UpdateNavigationDisplay()
    {
        pageThumbnails.Visibility = navigationTab == 0 ? Visibility.Visible : Visibility.Collapsed;
        outlineList.Visibility = navigationTab == 1 ? Visibility.Visible : Visibility.Collapsed;
        bookmarkList.Visibility = navigationTab == 2 ? Visibility.Visible : Visibility.Collapsed;
        navigationEmpty.Text = navigationTab == 1 ? "这份 PDF 没有内置目录" : "点击阅读工具栏的书签，标记重要页面。";
        // && binds tighter than ||, so the empty text appears only for an empty outline on tab 1
        // or an empty bookmark list on tab 2, never on tab 0.
        navigationEmpty.Visibility = navigationTab == 1 && outlineList.Items.Count == 0 || navigationTab == 2 && bookmarkList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateReadingTheme();
        UpdateNavigationPage();
    }

    /// <summary>
    /// Rebuilds only when the id and input path differ from the last build. Thumbnails are shown
    /// first, then the outline is fetched and bookmarks are refreshed.
    /// </summary>
    private async Task BuildPageNavigationAsync()
    {
        if (selected is null) return;
        var doc = selected;
        var id = Text(doc, "id");
        var key = id + "/" + Text(doc, "input_path");
        if (navigationIdentity == key) { UpdateNavigationPage(); return; }
        navigationIdentity = key;
        // UnbindDocumentAsync also bumps navigationGeneration, so an outline fetched after an
        // unbind or a newer build is thrown away.
        var token = ++navigationGeneration;
        updatingNavigation = true;
        try
        {
            pageThumbnails.Items.Clear();
            outlineList.Items.Clear();
            bookmarkList.Items.Clear();
            // page_count must be present and an int or this throws; a count of 0 leaves the
            // thumbnail list empty.
            int count = doc["page_count"].GetValue<int>();
            for (int i = 0; i < count; i++)
            {
                // Copies i so that each handler captures its own page index.
                var index = i;
                var image = new Microsoft.UI.Xaml.Controls.Image { Width = 112, Height = 145, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
                // After loading, the height follows the bitmap's aspect ratio at width 112; for
                // example, 600×800 pixels gives 112·800/600 ≈ 149. The PixelWidth check avoids
                // dividing by zero.
                image.ImageOpened += (_, _) => { if (image.Source is Microsoft.UI.Xaml.Media.Imaging.BitmapImage bitmap && bitmap.PixelWidth > 0) image.Height = 112d * bitmap.PixelHeight / bitmap.PixelWidth; };
                // Thumbnail pixels are requested only once the image element is loaded, passing
                // 240 to LoadThumbnailAsync.
                image.Loaded += async (_, _) => await LoadThumbnailAsync(image, doc, index, 240);
                var frame = new Border { Child = image, BorderThickness = new Microsoft.UI.Xaml.Thickness(3), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4), BorderBrush = Clear };
                var panel = new StackPanel { Spacing = 5 };
                panel.Children.Add(frame);
                panel.Children.Add(new TextBlock { Text = (index + 1).ToString(), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
                // Tag holds the zero-based page index that UpdateNavigationPage reads back as an
                // int.
                var item = new ListViewItem { Content = panel, Tag = index, Padding = new Microsoft.UI.Xaml.Thickness(4), Margin = new Microsoft.UI.Xaml.Thickness(0, 5, 0, 5), HorizontalContentAlignment = HorizontalAlignment.Center };
                // The list's selected-state brushes are made clear, so the current page is marked
                // only by the frame border that UpdateNavigationPage paints.
                foreach (var resource in new[] { "ListViewItemBackgroundSelected", "ListViewItemBackgroundSelectedPointerOver", "ListViewItemSelectionIndicatorBrush", "ListViewItemSelectionIndicatorBrushPointerOver" }) item.Resources[resource] = Clear;
                AutomationProperties.SetName(item, "跳转到第 " + (index + 1) + " 页");
                pageThumbnails.Items.Add(item);
            }
        }
        finally { updatingNavigation = false; }
        // The thumbnails appear before the outline request returns.
        UpdateNavigationDisplay();

        var response = await backend.CallAsync("document_navigation", new JsonObject { ["document_id"] = id });
        // Another build or an unbind during the await makes this outline stale.
        if (token != navigationGeneration || navigationIdentity != key) return;
        var entries = response?["entries"]?.AsArray() ?? [];
        foreach (var node in entries)
        {
            // A missing page defaults to the first page and a missing depth to the top level.
            var page = node?["page"]?.GetValue<int>() ?? 0;
            var depth = node?["depth"]?.GetValue<int>() ?? 0;
            // Each level indents by 8, up to 3 levels; depth 5 gives 24.
            var content = new StackPanel { Spacing = 4, Margin = new Microsoft.UI.Xaml.Thickness(Math.Min(3, depth) * 8, 0, 0, 0) };
            content.Children.Add(new TextBlock { Text = Text(node, "title"), FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxLines = 3 });
            content.Children.Add(new TextBlock { Text = "第 " + (page + 1) + " 页", FontSize = 10, Opacity = .6 });
            outlineList.Items.Add(new ListViewItem { Content = content, Tag = page, Padding = new Microsoft.UI.Xaml.Thickness(9, 8, 8, 8), HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        RefreshBookmarks();
        UpdateNavigationDisplay();
    }

    /// <summary>
    /// The page box is one-based and the thumbnail tags are zero-based; page 1 maps to index 0, and
    /// the result is clamped at 0.
    /// </summary>
    private void UpdateNavigationPage()
    {
        if (pageThumbnails.Items.Count == 0) return;
        updatingNavigation = true;
        try
        {
            int current = Math.Max(0, (int)page.Value - 1);
            foreach (var item in pageThumbnails.Items.OfType<ListViewItem>())
                if (item.Content is StackPanel panel && panel.Children[0] is Border frame)
                    frame.BorderBrush = (int)item.Tag == current ? Blue : Clear;
            // If the page box is beyond the thumbnails (page 12 with 10 items), the selection and
            // scroll are left unchanged.
            if (current < pageThumbnails.Items.Count)
            {
                pageThumbnails.SelectedIndex = current;
                // Scrolls only when the pane is visible and the thumbnail tab is active.
                if (pageNavigation.Visibility == Visibility.Visible && navigationTab == 0) pageThumbnails.ScrollIntoView(pageThumbnails.Items[current]);
            }
            // Selects the bookmark for the current page, or clears the selection when none
            // matches.
            bookmarkList.SelectedItem = bookmarkList.Items.OfType<ListViewItem>().FirstOrDefault(i => (int)i.Tag == current);
        }
        finally { updatingNavigation = false; }
        annotationsPanel.SetCurrentPage(Math.Max(0, (int)page.Value - 1));
        assistantPanel.RefreshContext();
    }

    /// <summary>
    /// Lists bookmark annotations in ascending page order; an entry without a page sorts as page 0.
    /// </summary>
    private void RefreshBookmarks()
    {
        updatingNavigation = true;
        try
        {
            bookmarkList.Items.Clear();
            foreach (var node in savedAnnotations.Where(i => Text(i, "kind") == "bookmark").OrderBy(i => i?["page"]?.GetValue<int>() ?? 0))
            {
                var page = node?["page"]?.GetValue<int>() ?? 0;
                bookmarkList.Items.Add(new ListViewItem { Content = Row(ReaderIcons.Make("bookmark", 14), new TextBlock { Text = "第 " + (page + 1) + " 页", FontSize = 12 }), Tag = page, Padding = new Microsoft.UI.Xaml.Thickness(11) });
            }
        }
        finally { updatingNavigation = false; }
        UpdateNavigationDisplay();
    }

    /// <summary>
    /// An empty navigationIdentity forces the next BuildPageNavigationAsync to rebuild, and the
    /// generation bump voids any outline fetch still pending.
    /// </summary>
    private async Task UnbindDocumentAsync()
    {
        ResetDocumentSearch();
        annotationHash = "";
        savedAnnotations = [];
        navigationIdentity = "";
        navigationGeneration++;
        await annotationsPanel.BindAsync("", 0);
        await assistantPanel.BindAsync("", "");
    }

    /// <summary>
    /// savedAnnotations receives a deep copy, while originalPages is given the incoming array
    /// itself. The history is rebound to the document id and the new hash.
    /// </summary>
    private void AcceptAnnotations(string hash, JsonArray items)
    {
        annotationHash = hash;
        savedAnnotations = (JsonArray)items.DeepClone();
        annotationHistory.Bind(Text(selected, "id"), hash);
        originalPages.SetAnnotations(items);
        RefreshBookmarks();
    }

    private void RecordAnnotationStep(string id, JsonNode response, JsonNode before, JsonNode after)
    {
        // A step with neither a before nor an after state is not recorded.
        if (before is null && after is null) return;
        // The step is stored under the hash the backend returned, with its own copies of both
        // states.
        annotationHistory.Record(id, Text(response, "source_sha256"), new AnnotationStep(before?.DeepClone() as JsonObject, after?.DeepClone() as JsonObject));
    }

    private async Task StepAnnotationsAsync(bool redo)
    {
        // Ignored when nothing is selected, a step is already running, or the notes panel is busy.
        if (selected is null || steppingAnnotations || annotationsPanel.IsBusy) return;
        string id = Text(selected, "id"), expected = annotationHash;
        int generation = selectionGeneration;
        // Take looks up a step for this document and current hash; a null result only sets a
        // status message.
        if (annotationHistory.Take(redo, id, expected) is not { } taken) { status.Text = redo ? "没有可重做的批注操作" : "没有可撤销的批注操作"; return; }
        var (step, version) = taken;
        // Redo asks the backend to move from Before to After, and undo from After to Before.
        var (method, request) = redo ? AnnotationStep.Request(id, expected, step.Before, step.After) : AnnotationStep.Request(id, expected, step.After, step.Before);
        steppingAnnotations = true;
        try
        {
            JsonNode response;
            try { response = await backend.CallAsync(method, request); }
            catch { annotationHistory.Clear(); throw; }
            // The history advances before the selection check, so a step still counts if the user
            // switched documents during the call.
            annotationHistory.Complete(redo, step, version);
            if (generation != selectionGeneration || id != Text(selected, "id")) return;
            string message = (redo ? "已重做：" : "已撤销：") + step.Label;
            // The notes panel gets the response first; if it declines, the annotations are applied
            // here with the response hash.
            if (!annotationsPanel.Accept(id, response, message)) AcceptAnnotations(Text(response, "source_sha256"), response?["annotations"]?.AsArray() ?? []);
            status.Text = message;
        }
        finally { steppingAnnotations = false; }
    }

    /// <summary>
    /// Loads in a fixed order: annotations, then the notes panel at the zero-based page, then
    /// navigation, then the assistant only if it is open. Each await is followed by a generation
    /// check.
    /// </summary>
    private async Task LoadReadingAsync()
    {
        if (selected is null) return;
        var id = Text(selected, "id");
        var generation = selectionGeneration;
        var response = await backend.CallAsync("annotations", new JsonObject { ["document_id"] = id });
        if (generation != selectionGeneration || id != Text(selected, "id")) return;
        AcceptAnnotations(Text(response, "source_sha256"), response?["annotations"]?.AsArray() ?? []);
        await annotationsPanel.BindAsync(id, (int)page.Value - 1);
        if (generation != selectionGeneration) return;
        await BuildPageNavigationAsync();
        if (generation != selectionGeneration) return;
        if (inspectorKind == "assistant") await assistantPanel.BindAsync(id, Text(selected, "name"));
        UpdateSelectionTools();
    }

    private void UpdateSelectionTools()
    {
        var selection = originalPages.Selection;
        // A null selection or null text compares as false, so the tools stay disabled.
        var available = selection?.Text?.Length > 0;
        highlightTool.IsEnabled = available;
        underlineTool.IsEnabled = available;
        selectionCaption.Text = available ? "已选 " + originalPages.Selection.Text.Length + " 字" : "";
        annotationsPanel.SetSelectionAvailable(available);
    }

    private void ActivateOriginal()
    {
        // When leaving the structured view, this copies the original view's page into the page
        // box, clamped to 1..Maximum. loading is held true during the copy and then restored, and
        // the position is remembered. bindingPages skips this step.
        var wasStructured = structuredActive;
        structuredActive = false;
        if (wasStructured && !bindingPages && selected is not null)
        {
            var old = loading;
            loading = true;
            page.Value = Math.Clamp(originalPages.CurrentPage, 1, page.Maximum);
            loading = old;
            RememberReading(Text(selected, "id"), (int)page.Value);
        }
        UpdateSelectionTools();
        UpdateNavigationPage();
    }

    /// <summary>
    /// number is zero-based: 0 goes to page 1, and values past the end clamp to page.Maximum. Any
    /// mode other than index 2 is switched to the original view first.
    /// </summary>
    private void NavigateReading(int number)
    {
        if (mode.SelectedIndex != 2) ActivateOriginal();
        page.Value = Math.Clamp(number + 1, 1, page.Maximum);
        JumpToPage((int)page.Value);
        UpdateNavigationPage();
    }

    private Task AddNoteAsync()
        => SaveNoteAsync(null);

    /// <summary>
    /// Without a selection, the note goes on the current page with no regions and empty text; a
    /// null note becomes "".
    /// </summary>
    private async Task<bool> SaveNoteAsync(string note)
    {
        if (selected is null) return false;
        var selection = originalPages.Selection;
        var draft = new JsonObject
        {
            ["kind"] = "note",
            ["page"] = selection?.Page ?? Math.Max(0, (int)page.Value - 1),
            ["regions"] = selection?.Regions ?? [],
            ["selected_text"] = selection?.Text ?? "",
            ["note"] = note ?? ""
        };
        var id = Text(selected, "id");
        var generation = selectionGeneration;
        // Opening the notes inspector is awaited, so the selection is checked again before the
        // note is created.
        await ShowInspectorAsync("notes");
        if (generation != selectionGeneration || id != Text(selected, "id")) return false;
        return await annotationsPanel.CreateNoteAsync(draft);
    }

    private async Task ExportAnnotationsAsync(string kind, string hash)
    {
        if (selected is null) return;
        string id = Text(selected, "id"), baseName = Path.GetFileNameWithoutExtension(Text(selected, "name"));
        // "pdf" exports annotated PDF; any other kind exports Markdown notes.
        var (name, extension) = kind == "pdf" ? ("批注", ".pdf") : ("阅读笔记", ".md");
        var destination = await PickSavePathAsync(baseName + "-" + name, kind == "pdf" ? "PDF 文档" : "Markdown 笔记", extension);
        // Cancelling the picker ends the export without any backend call.
        if (destination is null) return;
        // The caller's hash is sent as source_sha256 together with the chosen path.
        await backend.CallAsync(kind == "pdf" ? "export_annotations" : "export_notes", new JsonObject { ["document_id"] = id, ["source_sha256"] = hash, ["destination"] = destination });
        status.Text = "已导出：" + destination;
    }
}
