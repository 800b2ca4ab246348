/*
 * Builds and refreshes the library side of the main window: the sidebar toggle, theme colours, PDF
 * pane headers, mode buttons, the empty-library screen, the sorted document list, filter and
 * folder navigation, document cards and per-document context menus. The shared state is the
 * documents and folders collections, libraryFilter, sortOrder, selected, and the thumbnail cache
 * guarded by thumbnailGate. A filter click sets libraryFilter, then rebuilds the list and the
 * navigation, and then reconciles the selection. Each menu action sends one backend call, then
 * runs ReloadAsync and ApplySelectedMetadata, so the shown state is rebuilt from the backend
 * rather than edited in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    // Window layout

    private void ToggleSidebar()
    {
        // The sidebar is hidden in two ways: column 0 shrinks from 252 to 0 and root's first child
        // is collapsed. Both steps assume the sidebar is root.Children[0] and sits in column 0.
        sidebarVisible = !sidebarVisible;
        root.ColumnDefinitions[0].Width = new GridLength(sidebarVisible ? 252 : 0);
        root.Children[0].Visibility = sidebarVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyTheme()
    {
        // Each colour is picked from the Dark flag, so this must run again whenever Dark changes.
        root.Background = BarBrush;
        modeSegments.Background = Dark ? Brush(47, 47, 47) : Brush(232, 232, 232);
        // The first child of each pane is cast to Panel, so that child must be a Panel.
        foreach (var pane in new[] { leftPane, rightPane })
        {
            ((Panel)pane.Children[0]).Background = Dark ? Brush(49, 49, 49) : Brush(230, 230, 230);
        }
        foreach (var bar in themedBars)
        {
            // Only the Panel entries in themedBars are recoloured; any other element in the list
            // is skipped.
            if (bar is Panel panel) panel.Background = BarBrush;
        }
        if (root.Children[0] is Grid sidebar) sidebar.Background = Dark ? Brush(38, 38, 38) : Brush(243, 243, 243);
        originalPages.Scroll.Background = BarBrush;
        emptyLibrary.Background = BarBrush;
        search.Background = Dark ? Brush(46, 46, 46) : Brush(232, 232, 232);
        AppWindow.TitleBar.BackgroundColor = Dark ? Color.FromArgb(255, 38, 38, 38) : Color.FromArgb(255, 243, 243, 243);
        AppWindow.TitleBar.ForegroundColor = Dark ? Colors.White : Colors.Black;
        // The caption buttons and the inactive states reuse the active bar background, so the
        // title bar stays one colour whether or not the window has focus.
        AppWindow.TitleBar.ButtonBackgroundColor = AppWindow.TitleBar.BackgroundColor;
        AppWindow.TitleBar.ButtonForegroundColor = AppWindow.TitleBar.ForegroundColor;
        AppWindow.TitleBar.InactiveBackgroundColor = AppWindow.TitleBar.BackgroundColor;
        AppWindow.TitleBar.InactiveForegroundColor = Dark ? Color.FromArgb(255, 155, 155, 155) : Color.FromArgb(255, 100, 100, 100);
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = AppWindow.TitleBar.BackgroundColor;
        AppWindow.TitleBar.ButtonInactiveForegroundColor = AppWindow.TitleBar.InactiveForegroundColor;
        // These three refreshes rebuild elements whose brushes depend on Dark, such as the mode
        // button foregrounds and the filter rows.
        UpdateModeButtons();
        RefreshNavigation();
        UpdateReadingTheme();
    }

    /// <summary>
    /// Row 0 holds the header and row 1 the optional scroll viewer. The caption and the
    /// right-aligned language label share the header's single cell. When a scroll viewer is passed,
    /// every ViewChanged event refreshes the pane labels.
    /// </summary>
    private Grid MakePDFPane(string caption, TextBlock language, ScrollViewer? scroll = null)
    {
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = new Grid { Padding = new Thickness(16, 4, 16, 4) };
        header.Children.Add(new TextBlock { Text = caption, FontSize = 10.5, Opacity = 0.7 });
        language.FontSize = 10.5;
        language.Opacity = 0.4;
        language.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(language);
        body.Children.Add(header);
        if (scroll != null)
        {
            Grid.SetRow(scroll, 1);
            body.Children.Add(scroll);
            scroll.ViewChanged += (_, _) => UpdatePDFPaneLabels();
        }
        return body;
    }

    private void UpdateModeButtons()
    {
        for (var index = 0; index < modeButtons.Count; index++)
        {
            // The selected segment gets Blue with white text, and the others get Clear with text
            // that follows the theme. Only segment 0 stays enabled while there is no reading.
            modeButtons[index].Background = index == mode.SelectedIndex ? Blue : Clear;
            modeButtons[index].Foreground = index == mode.SelectedIndex ? new SolidColorBrush(Colors.White) : new SolidColorBrush(Dark ? Colors.White : Colors.Black);
            modeButtons[index].IsEnabled = index == 0 || HasReading;
        }
        // The left pane header shows only in mode 1, and the right pane header hides only in mode
        // 0. Sync is enabled only in mode 1.
        leftPane.Children[0].Visibility = mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        rightPane.Children[0].Visibility = mode.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
        sync.IsEnabled = mode.SelectedIndex == 1;
    }

    // Records

    private void UpdateDocumentState()
    {
        UpdatePDFPaneLabels();
        var hasDocument = selected != null;
        // A modal sheet covers both occupied and empty library backgrounds.
        emptyLibrary.Visibility = !hasDocument && settingsOverlay == null ? Visibility.Visible : Visibility.Collapsed;
        // The workspace appears only when a document is selected and no settings overlay is open.
        workspace.Visibility = hasDocument && settingsOverlay == null ? Visibility.Visible : Visibility.Collapsed;
        // Translation stays disabled while an export is running, but export itself only needs a
        // document.
        translateButton.IsEnabled = hasDocument && exportCancellation == null;
        exportButton.IsEnabled = hasDocument;
        documentStatus.Text = hasDocument ? StatusName(selected!) : "";
        // A document without a reading is forced back to mode 0, because UpdateModeButtons
        // disables every other mode.
        if (hasDocument && !HasReading) mode.SelectedIndex = 0;
        // While a translation is running, the button content is left alone, so its in-progress
        // content is not overwritten.
        if (translationCancellation == null)
            translateButton.Content = Row(ReaderIcons.Make("translate", 16), new TextBlock { Text = HasReading ? "重新翻译" : "翻译", FontSize = 12 });
        UpdateModeButtons();
    }

    private void BuildEmptyLibrary()
    {
        var content = new StackPanel { Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new Viewbox { Width = 60, Height = 60, Child = ReaderIcons.Make("search", 60), HorizontalAlignment = HorizontalAlignment.Center });
        content.Children.Add(new TextBlock { Text = "把 PDF 带到这里", FontSize = 25, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        content.Children.Add(new TextBlock { Text = "拖入文档，或从电脑选择 PDF。\n保留原文阅读，翻译完成后并排对照。", FontSize = 14, Opacity = 0.65, TextAlignment = TextAlignment.Center, LineHeight = 24 });
        var button = ActionButton("＋  选择 PDF…", ImportPdfAsync); button.Background = Blue; button.Foreground = new SolidColorBrush(Colors.White); button.HorizontalAlignment = HorizontalAlignment.Center; button.Padding = new Thickness(18, 8, 18, 8);
        content.Children.Add(button);
        var demos = Tool("books", "先打开一份示例 PDF", "示例 PDF", DemosAsync); demos.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(demos);
        content.Children.Add(new TextBlock { Text = "本地文档     ·     自定义 API     ·     原文与译文对照", FontSize = 12, Opacity = 0.4, HorizontalAlignment = HorizontalAlignment.Center });
        emptyLibrary.Children.Add(content);
    }

    // MARK: Documents and sidebar

    private IEnumerable<JsonObject> SortedDocuments()
    {
        // Entries that are not JsonObject are dropped. Any sortOrder not listed here sorts by
        // last_opened, newest first.
        return sortOrder switch
        {
            "name" => documents.OfType<JsonObject>().OrderBy(d => Text(d, "name"), StringComparer.CurrentCultureIgnoreCase),
            "nameDescending" => documents.OfType<JsonObject>().OrderByDescending(d => Text(d, "name"), StringComparer.CurrentCultureIgnoreCase),
            "oldest" => documents.OfType<JsonObject>().OrderBy(d => Number(d, "imported_at")),
            "pages" => documents.OfType<JsonObject>().OrderByDescending(d => Number(d, "page_count")),
            "imported" => documents.OfType<JsonObject>().OrderByDescending(d => Number(d, "imported_at")),
            _ => documents.OfType<JsonObject>().OrderByDescending(d => Number(d, "last_opened"))
        };
    }

    private void RefreshNavigation()
    {
        // Both lists are rebuilt from scratch on each call, so the counts, the highlighted filter
        // and the folder rows are all recomputed.
        navigationRows.Children.Clear();
        folderRows.Children.Clear();
        foreach (var item in LibraryFilters)
            navigationRows.Children.Add(FilterButton(item.Title, item.Value, item.Glyph));
        foreach (var folder in folders)
        {
            var row = FilterButton(Text(folder, "name"), Text(folder, "id"), "folder");
            row.ContextFlyout = FolderMenu(folder.AsObject());
            folderRows.Children.Add(row);
        }
        // If the key matches neither a built-in filter nor a folder, the caption falls back to
        // "全部文档".
        libraryCaption.Text = FilterName(libraryFilter) ?? "全部文档";
    }

    private string? FilterName(string key)
    {
        // Built-in filter titles are checked first. Folder names, matched by id, are used only
        // when no built-in title is found.
        return LibraryFilters.FirstOrDefault(item => item.Value == key).Title
            ?? folders.Where(folder => Text(folder, "id") == key).Select(folder => Text(folder, "name")).FirstOrDefault();
    }

    private static bool InFilter(JsonObject doc, string key)
    {
        var trashed = Flag(doc, "trashed");
        // The trash flag gates every filter. Trashed documents match only "trash", and untrashed
        // ones never do. For example, a trashed favourite gives trashed=true and key "favorites",
        // so the result is false.
        if (trashed != (key == "trash")) return false;
        return key switch
        {
            "unfiled" => Text(doc, "folder_id") == "",
            "favorites" => Flag(doc, "favorite"),
            "recent" => DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Number(doc, "last_opened") <= 2592000,
            "all" or "trash" => true,
            _ => Text(doc, "folder_id") == key
        };
    }

    private Button FilterButton(string name, string key, string icon)
    {
        // The badge count scans all documents for each row, using the same InFilter rule as the
        // list.
        var count = documents.OfType<JsonObject>().Count(d => InFilter(d, key));
        var content = new Grid { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(ReaderIcons.Make(icon, 16));
        var title = new TextBlock { Text = name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }; Grid.SetColumn(title, 1); content.Children.Add(title);
        var badge = new TextBlock { Text = count.ToString(), FontSize = 11, Opacity = 0.55 }; Grid.SetColumn(badge, 2); content.Children.Add(badge);
        // The active filter gets a translucent blue background, and every other row stays clear.
        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = key == libraryFilter ? new SolidColorBrush(Color.FromArgb(36, 10, 132, 255)) : Clear, BorderThickness = new Thickness(0), Padding = new Thickness(7, 6, 7, 6), MinHeight = 0, CornerRadius = new CornerRadius(6) };
        button.Click += async (_, _) =>
        {
            // Clicking the filter that is already active does nothing, which avoids a needless
            // rebuild and reconcile.
            if (libraryFilter == key) return;
            libraryFilter = key;
            RefreshList();
            RefreshNavigation();
            // The selection is reconciled only after the list is rebuilt, because the selected
            // document may no longer be in the new filter.
            await Attempt(ReconcileSelectionAsync);
        };
        return button;
    }

    // MARK: Collection rows and menus

    private FrameworkElement DocumentCard(JsonObject doc)
    {
        var content = new Grid { ColumnSpacing = 9, Padding = new Thickness(3, 7, 3, 7) };
        // A fixed 38-pixel column holds the cover, and the title and subtitle take the remaining
        // width.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var cover = new Image { Width = 38, Height = 52, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform }; content.Children.Add(cover);
        var text = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = Text(doc, "name"), FontSize = 12, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });
        // The subtitle shows the page count and the status name, plus a star when the document is
        // a favourite.
        text.Children.Add(new TextBlock { Text = $"{doc["page_count"]} 页 · {StatusName(doc)}{(Flag(doc, "favorite") ? "  ★" : "")}", FontSize = 10.5, Opacity = 0.6 });
        Grid.SetColumn(text, 1); content.Children.Add(text);
        // The first page is requested at width 140 once the image is loaded, so cards that are
        // never loaded cause no render.
        cover.Loaded += async (_, _) => await LoadThumbnailAsync(cover, doc, 0, 140);
        return content;
    }

    private async Task LoadThumbnailAsync(Image image, JsonObject doc, int index, int width)
    {
        // thumbnailGate throttles renders. The finally block releases it on the early return and
        // on exceptions as well.
        await thumbnailGate.WaitAsync();
        try
        {
            // This check catches a window that closed, or a card that unloaded, while the call
            // waited at the gate.
            if (windowClosed || !image.IsLoaded) return;
            var id = Text(doc, "id");
            // The cache key includes the input path, so a document that points at a new file gets
            // a fresh render. A cached path whose file was deleted is rendered again.
            var key = $"{id}/{index}/{width}/{Text(doc, "input_path")}";
            if (!thumbnailPaths.TryGetValue(key, out var path) || !File.Exists(path))
            {
                path = Text(await backend.CallAsync("render", new JsonObject { ["document_id"] = id, ["page"] = index, ["width"] = width }), "path");
                thumbnailPaths[key] = path;
            }
            // The same checks run again because the backend render was awaited in between.
            if (!windowClosed && image.IsLoaded) image.Source = new BitmapImage(new Uri(path));
        }
        catch { }
        finally { thumbnailGate.Release(); }
    }

    private MenuFlyoutItem MenuItem(string name, Func<Task> action)
    {
        var item = new MenuFlyoutItem { Text = name };
        // Each item runs its action through Attempt, so menu actions share that wrapper's
        // handling.
        item.Click += async (_, _) => await Attempt(action);
        return item;
    }

    private MenuFlyout DocumentMenu(JsonObject doc)
    {
        var menu = new MenuFlyout();
        var id = Text(doc, "id");
        if (Flag(doc, "trashed"))
        {
            // Restoring clears the trashed flag on the backend, then reloads and reapplies the
            // selected document's metadata.
            menu.Items.Add(MenuItem("恢复文档", async () => { await backend.CallAsync("setDocumentTrashed", new JsonObject { ["id"] = id, ["trashed"] = false }); await ReloadAsync(); ApplySelectedMetadata(); }));
        }
        else
        {
            // The new favourite value is the negation of the flag on the doc object as it is when
            // the item is clicked.
            menu.Items.Add(MenuItem(Flag(doc, "favorite") ? "取消收藏" : "加入收藏", async () => { await backend.CallAsync("setDocumentFavorite", new JsonObject { ["id"] = id, ["favorite"] = !Flag(doc, "favorite") }); await ReloadAsync(); ApplySelectedMetadata(); }));
            menu.Items.Add(MenuItem("重命名…", () => RenameDocumentAsync(id, Text(doc, "name"))));
            var move = new MenuFlyoutSubItem { Text = "移到文件夹" };
            // Moving to "未分类" sends a null folder_id.
            move.Items.Add(MenuItem("未分类", async () => { await backend.CallAsync("setDocumentFolder", new JsonObject { ["id"] = id, ["folder_id"] = null }); await ReloadAsync(); ApplySelectedMetadata(); }));
            // The folder entries are built from the folders present when the menu is created.
            foreach (var folder in folders)
            {
                var folderID = Text(folder, "id");
                move.Items.Add(MenuItem(Text(folder, "name"), async () => { await backend.CallAsync("setDocumentFolder", new JsonObject { ["id"] = id, ["folder_id"] = folderID }); await ReloadAsync(); ApplySelectedMetadata(); }));
            }
            menu.Items.Add(move);
            menu.Items.Add(new MenuFlyoutSeparator());
            // After moving to trash, the selection is also reconciled, because the document leaves
            // every filter except trash.
            menu.Items.Add(MenuItem("移入回收站", async () => { await backend.CallAsync("setDocumentTrashed", new JsonObject { ["id"] = id, ["trashed"] = true }); await ReloadAsync(); ApplySelectedMetadata(); await ReconcileSelectionAsync(); }));
        }
        // Showing the file in Explorer is offered for trashed and untrashed documents alike, using
        // the document's input path.
        menu.Items.Add(MenuItem("在资源管理器中显示", () => RevealPDFAsync(Text(doc, "input_path"))));
        return menu;
    }
}
