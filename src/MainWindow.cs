/*
 * Builds the main reader window and connects its controls to a BackendClient. Library search and
 * selection, zoom, page number, translate and sync events are routed to helpers such as
 * RefreshList, OpenAsync, SetReaderZoom and JumpToPage. Most async UI actions go through Attempt,
 * which counts running operations and turns exceptions into status text plus an error dialog.
 * Closing is refused while an update package is being checked or a translation or export is
 * running. If reading entries are still pending, closing is deferred until PersistReadingAsync
 * finishes, and then Close is called again with allowClose set. DispatchJobProgressAsync lets
 * background work post UI updates and await them.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// One backend per window, created from the constructor's dataRoot and disposed in the Closed
    /// handler.
    /// </summary>
    private readonly BackendClient backend;
    private readonly Grid root = new();
    private readonly ContentControl interactionHost = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly Grid workspace = new();
    private Border? modeSegments;
    private bool sidebarVisible = true;
    private readonly ListView library = new() { SelectionMode = ListViewSelectionMode.Single };
    private readonly TextBox search = new() { PlaceholderText = "搜索文档名称" };
    private readonly StackPanel navigationRows = new() { Spacing = 2 };
    private readonly StackPanel folderRows = new() { Spacing = 2 };
    private string libraryFilter = "all";
    private readonly TextBlock libraryCaption = new() { Text = "全部文档", FontSize = 11, Opacity = 0.65 };
    private readonly Grid emptyLibrary = new();
    private readonly TextBlock title = new() { Text = "打开一份 PDF", FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };

    private readonly TextBlock subtitle = new() { Text = "PageBridge " + AppVersion.Display + " · Windows", Opacity = 0.65, FontSize = 12 };
    private readonly TextBlock status = new() { Text = "就绪", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Width = 170, Visibility = Visibility.Collapsed };
    private readonly ComboBox mode = new() { Width = 100 };
    private readonly ComboBox zoom = new() { Width = 88 };
    private readonly PageNumberInput page = new();
    private readonly Grid pageNavigation = new() { Width = 158 };
    private readonly ListView pageThumbnails = new();
    private readonly Dictionary<string, string> thumbnailPaths = [];
    /// <summary>
    /// A single-slot gate, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim thumbnailGate = new(1, 1);
    private readonly TextBlock pageCount = new() { Text = "/ 0 页", VerticalAlignment = VerticalAlignment.Center };
    private readonly ToggleSwitch sync = new() { IsOn = true, OnContent = "", OffContent = "", MinWidth = 0 };
    private readonly List<Button> modeButtons = [];
    private readonly List<FrameworkElement> themedBars = [];
    private ContinuousPdfPane? originalPages;
    /// <summary>
    /// While this has any entries, or savingReading is set, the Closing handler cancels the close
    /// and saves first instead of letting the window go.
    /// </summary>
    private readonly Dictionary<string, int> pendingReading = [];
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? readingTimer;
    private bool bindingPages;
    private bool savingReading;
    /// <summary>
    /// closingAfterReading marks that a deferred close is already saving. allowClose lets the
    /// second Close call pass the Closing handler untouched.
    /// </summary>
    private bool closingAfterReading;
    private bool allowClose;
    private readonly SemaphoreSlim readingGate = new(1, 1);
    private readonly Button exportButton = new();
    private readonly TextBlock documentStatus = new() { FontSize = 11, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel readingTools = new() { Orientation = Orientation.Horizontal, Spacing = 9 };
    private readonly Grid reader = new() { ColumnSpacing = 2 };
    private readonly Grid readerArea = new();
    private readonly TextBlock originalLanguage = new();
    private readonly TextBlock translatedLanguage = new();
    private Grid? leftPane;
    private Grid? rightPane;
    private readonly TextBlock emptyTranslation = new() { Text = "完成翻译后在这里阅读译文", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.55 };
    private readonly Button translateButton = new() { Content = "翻译", MinWidth = 90 };
    private readonly SemaphoreSlim dialogs = new(1, 1);
    private JsonArray documents = [];
    private JsonArray folders = [];
    private string sortOrder = "recent";
    private bool startupUpdateChecked;
    private JsonObject? selected;
    private CancellationTokenSource? translationCancellation;
    private bool loading;
    private bool translationPreparing;
    private bool windowClosed;
    private WindowSizing? sizing;
    private int renderGeneration;
    private int selectionGeneration;
    /// <summary>
    /// Incremented and decremented around every action run through Attempt. The try/finally keeps
    /// it balanced even when the action throws.
    /// </summary>
    private int activeUiOperations;
    private double magnification = 1.0;
    private ServiceSettingsView? settingsOverlay;
    private bool settingsOpening;
    private bool updatesDialogOpen;
    private bool updateInstallPreparing;
    private bool literatureOpening;
    private const string GlossaryHint = "每行一条，“原文 = 译文”固定译法；只写原文则保留不译。可从表格粘贴两列（Tab 分隔），# 开头为注释。翻译每段时只附上该段出现的术语，英文按整词匹配、不分大小写。";
    private readonly Grid readingInspector = new() { Width = 346, Visibility = Visibility.Collapsed, BorderThickness = new(1, 0, 0, 0), VerticalAlignment = VerticalAlignment.Stretch };
    private readonly Grid inspectorContent = new();
    private readonly ListView outlineList = new();
    private readonly ListView bookmarkList = new();
    private readonly TextBlock navigationEmpty = new() { TextWrapping = TextWrapping.WrapWholeWords, TextAlignment = TextAlignment.Center, FontSize = 12, Opacity = 0.65, Margin = new(14), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock selectionCaption = new() { FontSize = 10, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center };
    private readonly List<Button> navigationTabs = [];
    private readonly List<Button> inspectorTabs = [];
    private Button highlightTool = null!;
    private Button underlineTool = null!;
    private Button notesTool = null!;
    private Button assistantTool = null!;
    private AnnotationsPanel? annotationsPanel;
    private AssistantPanel? assistantPanel;
    private bool showsPageNavigation = true;
    private bool updatingNavigation;
    private int navigationTab;
    private int navigationGeneration;
    private string? inspectorKind;
    private string navigationIdentity = "";
    private string annotationHash = "";
    private JsonArray savedAnnotations = [];
    private readonly AnnotationHistory annotationHistory = new();
    private bool steppingAnnotations;
    private readonly Grid documentSearchBar = new() { Visibility = Visibility.Collapsed, Padding = new(19, 7, 19, 7), ColumnSpacing = 10 };
    private readonly TextBox documentQuery = new() { Width = 320, MaxLength = 200, Height = 30, MinHeight = 0, FontSize = 12, Padding = new(8, 4, 8, 4) };
    private readonly Button searchResultsButton = new() { Content = "结果 0", IsEnabled = false, MinHeight = 0, Height = 28, FontSize = 12 };
    private readonly TextBlock searchProgress = new() { FontSize = 11, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly StackPanel searchResultItems = new() { Spacing = 1 };
    private readonly Flyout searchResultsFlyout = new();
    private CancellationTokenSource? documentSearchCancellation;
    private int documentSearchGeneration;
    private bool updatingReaderZoom;
    private StructuredReadingPane structuredReading = null!;
    private readonly TextBlock readingPageNoticeText = new() { FontSize = 10.5, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
    private readonly Button readingPageNotice = new() { MinWidth = 0, MinHeight = 0, Height = 25, Padding = new(6, 0, 0, 0), BorderThickness = new(0), Background = Clear, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    private bool structuredActive;
    private const string NewGlossaryTag = "new";
    private readonly Button exportCancel = new() { Content = "取消导出", FontSize = 11, MinHeight = 0, Height = 24, Padding = new(8, 1, 8, 1), Visibility = Visibility.Collapsed };
    private CancellationTokenSource? exportCancellation;
    private CancellationTokenSource? updatesPolling;
    /// <summary>
    /// A null dataRoot keeps the default title. Any other value adds a suffix to the title and is
    /// passed on to the backend.
    /// </summary>
    public MainWindow(string? dataRoot = null)
    {
        backend = new BackendClient(dataRoot);
        Title = "PageBridge " + AppVersion.Display + " · Windows" + (dataRoot is null ? "" : " · 验证文档库");
        SystemBackdrop = new MicaBackdrop();
        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "PageBridge.ico");
        // The icon is applied only when the file exists, so a missing asset leaves the default
        // icon rather than failing.
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        // Layout is built before the handlers below are attached, because they subscribe to
        // originalPages, which has no field initializer.
        BuildLayout();
        InitializeDocumentSearch();
        InitializeShortcuts();
        search.TextChanged += async (_, _) =>
        {
            // While loading is set, text changes neither refilter the list nor reconcile the
            // selection.
            if (loading) return;
            RefreshList();
            await Attempt(ReconcileSelectionAsync);
        };
        library.SelectionChanged += async (_, _) =>
        {
            // Only items whose Tag is a JsonObject open a document. A cleared selection
            // (SelectedItem null) does nothing.
            if (!loading && library.SelectedItem is ListViewItem { Tag: JsonObject doc })
                await Attempt(() => OpenAsync(doc));
        };
        mode.SelectionChanged += (_, _) => ApplyMode();
        zoom.SelectionChanged += (_, _) =>
        {
            // Entries like "125%" are stripped of the percent sign and parsed, giving 125 and a
            // zoom of 1.25. The fit-width entry maps to 1, and any other text is ignored. Parsing
            // uses the current culture.
            var item = zoom.SelectedItem?.ToString() ?? "";
            if (double.TryParse(item.TrimEnd('%'), out var percent)) SetReaderZoom(percent / 100);
            else if (item == "适合宽度") SetReaderZoom(1);
        };
        // Value is NaN when the box is empty, so no jump happens then. The cast truncates, so 3.7
        // jumps to page 3.
        page.ValueChanged += (_, _) => { if (!loading && selected is not null && !double.IsNaN(page.Value)) JumpToPage((int)page.Value); };
        // The null argument is what the translate button passes to RunTranslationAsync.
        translateButton.Click += async (_, _) => await Attempt(() => RunTranslationAsync(null));
        originalPages.Activated += _ => ActivateOriginal();
        originalPages.PositionChanged += ReaderPositionChanged;
        originalPages.PreviewError += message => status.Text = $"预览加载失败：{message}";
        sync.Toggled += (_, _) =>
        {
            SynchronizeReaders();
            UpdatePDFPaneLabels();
        };
        Closed += (_, _) =>
        {
            // Set first so that Attempt and DispatchJobProgressAsync stop touching the UI during
            // and after teardown.
            windowClosed = true;
            updatesPolling?.Cancel();
            documentSearchCancellation?.Cancel();
            readingTimer?.Stop();
            assistantPanel.Dispose();
            annotationsPanel.Dispose();
            originalPages.Clear();
            structuredReading.Clear();
            backend.Dispose();
        };
        // Checks run in order: the allowClose bypass, then update checking, then translation, then
        // export, then pending reading saves. Each blocking case cancels the close and explains
        // why in the status bar.
        AppWindow.Closing += async (_, e) =>
        {
            if (allowClose) return;
            if (updateInstallPreparing) { e.Cancel = true; status.Text = "正在校验更新包，请稍候。"; return; }
            if (translationCancellation is not null || translationPreparing)
            {
                e.Cancel = true;
                status.Text = "请先结束或取消翻译，任务结束后再关闭窗口。";
                return;
            }
            if (exportCancellation is not null)
            {
                e.Cancel = true;
                status.Text = "请先等待导出完成或取消导出，再关闭窗口。";
                return;
            }
            // Nothing is pending and no save is running, so the close proceeds without
            // cancellation.
            if (pendingReading.Count == 0 && !savingReading) return;
            e.Cancel = true;
            // Repeated close requests during the save are still cancelled but do not start a
            // second save.
            if (closingAfterReading) return;
            closingAfterReading = true;
            // Input is disabled and the timer stopped so no new reading entries are queued while
            // the final save runs.
            root.IsHitTestVisible = false;
            readingTimer?.Stop();
            await PersistReadingAsync();
            // The handler cancelled this close, so the window is closed again. allowClose makes
            // that pass return immediately.
            allowClose = true;
            Close();
        };
        root.Loaded += async (_, _) =>
        {
            await Attempt(async () =>
            {
                // The XamlRoot scale is only available once the root has loaded. The ??= keeps the
                // first WindowSizing if Loaded fires again.
                sizing ??= new WindowSizing(this, root.XamlRoot.RasterizationScale);
                // "recover" is sent before the library reload. Both run inside Attempt, so a
                // failure shows a dialog, and the startup update check still runs afterwards.
                await backend.CallAsync("recover");
                await ReloadAsync();
            });
            CheckStartupUpdatesAsync();
        };
        // Applied once so the initial mode selection takes effect before any user change.
        ApplyMode();
    }

    /// <summary>
    /// Creates a compact stretched button whose click runs the action through Attempt, so its
    /// errors surface as a status message and dialog.
    /// </summary>
    private Button ActionButton(string label, Func<Task> action)
    {
        var button = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 12,
            MinHeight = 0,
            Padding = new(8, 4, 8, 4),
            CornerRadius = new(5)
        };
        button.Click += async (_, _) => await Attempt(action);
        return button;
    }
    /// <summary>
    /// Returns an empty string when the node is null or the key is absent. A present value that is
    /// not a string makes GetValue throw.
    /// </summary>
    private static string Text(JsonNode? node, string key) => node?[key]?.GetValue<string>() ?? "";
    /// <summary>
    /// True only for a JSON boolean true. A missing key, null node or false value gives false.
    /// </summary>
    private static bool Flag(JsonNode? node, string key) => node?[key]?.GetValue<bool>() == true;
    /// <summary>
    /// Skips the action entirely while an update is being checked or after the window has closed.
    /// Errors are recorded with the App when it is the current application. The dialog is skipped
    /// if the window closed during the action.
    /// </summary>
    private async Task Attempt(Func<Task> action)
    {
        if (updateInstallPreparing || windowClosed) return;
        activeUiOperations++;
        try { await action(); }
        catch (Exception error)
        {
            if (Application.Current is App app) app.RecordUiException(error);
            if (windowClosed) return;
            status.Text = error.Message;
            var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "无法完成操作", Content = error.Message, CloseButtonText = "好" };
            await ShowDialogAsync(dialog);
        }
        finally { activeUiOperations--; }
    }
    /// <summary>
    /// Posts update to the UI thread and returns a task that completes after it runs.
    /// RunContinuationsAsynchronously keeps the awaiting code from resuming inline on the UI
    /// thread. If the window has closed, update is skipped but the task still succeeds. An
    /// exception from update faults the task, and a failed enqueue cancels it.
    /// </summary>
    private Task DispatchJobProgressAsync(Action update)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                if (!windowClosed)
                    update();
                completion.SetResult();
            }
            catch (Exception error)
            {
                completion.SetException(error);
            }
        })) completion.SetCanceled();
        return completion.Task;
    }
}
