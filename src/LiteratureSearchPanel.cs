/*
 * Provides a WinUI panel that searches literature through the backend, lists the results as cards
 * and opens a work's full text, either through Sci-Hub by DOI or through a public PDF link. The
 * constructor builds the whole visual tree: a header with query, source, settings and status; a
 * results area with an empty state; an error panel; a footer; and a hidden host that replaces the
 * search view while a verification browser is open. Searches and downloads each run under their
 * own token source linked to `lifetime`, paired with a revision counter, so a cancelled or
 * superseded reply is dropped when it arrives. `Render` rebuilds the cards from `works` and then
 * calls `UpdateControls`, which derives enabled and visible states from `downloadId`,
 * `searchOperation`, `savingSettings` and `loadingSettings`. Searching stays blocked until
 * `InitializeAsync` finishes, and `Dispose` cancels all outstanding work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace PageBridge.Windows;

/// <summary>
/// Owns the `lifetime` token source and any open `SciHubBrowserPanel`, so whoever hosts the panel
/// must call `Dispose` to stop pending backend calls and release the browser.
/// </summary>
internal sealed class LiteratureSearchPanel : Grid, IDisposable
{
    private readonly BackendClient backend;
    /// <summary>
    /// Receives the document id after a successful open. `OpenAsync` awaits it, so `downloadId`
    /// stays set and the controls stay locked until it completes.
    /// </summary>
    private readonly Func<string, Task> imported;
    private readonly Grid searchContent = new();
    private readonly Grid browserHost = new() { Visibility = Visibility.Collapsed };
    private readonly TextBox query = new()
    { PlaceholderText = "标题、关键词或 DOI / doi.org 链接", MaxLength = 1000, FontSize = 13 };
    private readonly ComboBox source = new() { Width = 140, MinWidth = 0, FontSize = 12 };
    private readonly CheckBox openAccess = new() { Content = "仅开放获取", FontSize = 12 };
    private readonly Button search = Button("搜索");
    private readonly Button settingsToggle = Button("地址与检索配置");
    private readonly Button cancelSearch = Button("取消搜索");
    private readonly TextBlock searchStatus = Text("", 11, .6);
    private readonly ProgressRing searching = new()
    { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
    private readonly StackPanel results = new() { Spacing = 12, Margin = new(20) };
    private readonly ScrollViewer resultsScroll;
    private readonly ScrollViewer headerScroll;
    private readonly StackPanel empty = new()
    {
        Spacing = 12,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(24)
    };
    private readonly TextBlock emptyTitle = Text("从一个标题或 DOI 开始", 16, 1);
    private readonly TextBlock emptyHint = Text("例如：Ten Simple Rules for Better Figures\n或 10.1371/journal.pcbi.1003833", 12, .6);
    private readonly Button directOpen = Button("直接打开此 DOI 的全文");
    private readonly Button directCancel = Button("取消下载");
    private readonly Button loadMore = Button("加载更多");
    private readonly StackPanel settingsPanel = new() { Spacing = 8, Visibility = Visibility.Collapsed };
    private readonly TextBox address = new()
    { PlaceholderText = "Sci-Hub HTTPS 地址", Text = "https://sci-hub.ru", MaxLength = 4096, FontSize = 12 };
    private readonly PasswordBox apiKey = new()
    { PlaceholderText = "可选：粘贴 OpenAlex API Key", PasswordRevealMode = PasswordRevealMode.Peek, MaxLength = 4096 };
    private readonly TextBlock keyState = Text("匿名检索可直接使用；API Key 可提高额度。", 11, .6);
    private readonly Button saveSettings = Button("保存配置");
    private readonly Button clearKey = Button("清除已保存 Key");
    private readonly StackPanel errorPanel = new() { Spacing = 7, Margin = new(22, 0, 22, 14), Visibility = Visibility.Collapsed };
    private readonly TextBlock error = Text("", 12, 1);
    private readonly Grid errorActions = new() { ColumnSpacing = 8 };
    private readonly Button verify = Button("在 App 中验证并继续");
    private readonly Button external = Button("在浏览器查看来源页面");
    private readonly Button tryPublic = Button("尝试公开 PDF");
    private readonly TextBlock downloadHint = Text("", 12, .65);
    /// <summary>
    /// Holds the card borders created by the last `Render`, so `ApplyTheme` can recolour them
    /// without rebuilding the list.
    /// </summary>
    private readonly List<Border> cards = [];
    private readonly Border header;
    private readonly Border footer;
    /// <summary>
    /// Accumulates results across pages, deduplicated by DOI or id. Each entry is a deep clone
    /// owned by this array.
    /// </summary>
    private JsonArray works = [];
    /// <summary>
    /// Snapshot of the work whose last open failed or needed a browser. The verify and try-public
    /// buttons act on it, and `ClearError` resets it to null.
    /// </summary>
    private JsonObject? failedWork;
    /// <summary>
    /// Page offered by the external and verify buttons after a failure; `external` is shown only
    /// when it is set.
    /// </summary>
    private Uri? fallback;
    private SciHubBrowserPanel? browser;
    private CancellationTokenSource? searchOperation;
    private CancellationTokenSource? downloadOperation;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Id of the work being opened; an empty string means no download is running. A non-empty value
    /// blocks new searches, new opens and most inputs.
    /// </summary>
    private string downloadId = "";
    /// <summary>
    /// Last Sci-Hub address confirmed by the backend. Saves that do not take user input send this
    /// value, so unsaved edits in the address box are not persisted by accident.
    /// </summary>
    private string savedAddress = "https://sci-hub.ru";
    /// <summary>
    /// Bumped by every new search and by `CancelSearch`. A search reply is applied only if its
    /// captured revision still equals this value.
    /// </summary>
    private int searchRevision;
    private int downloadRevision;
    /// <summary>
    /// Last page loaded successfully; 0 before any results, so the next request asks for `page +
    /// 1`.
    /// </summary>
    private int page;
    /// <summary>
    /// `filling` is true while `InitializeAsync` writes controls, so their change handlers neither
    /// reset the search nor save settings again.
    /// </summary>
    private bool hasSearched, hasMore, filling, disposed;
    private bool savingSettings;
    private bool canTryPublic;
    /// <summary>
    /// Starts true so searching and settings edits stay disabled until the stored settings have
    /// been loaded or have failed to load.
    /// </summary>
    private bool loadingSettings = true;

    internal LiteratureSearchPanel(BackendClient backend, Func<string, Task> imported, Action close)
    {
        this.backend = backend;
        this.imported = imported;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Children.Add(searchContent);
        Children.Add(browserHost);
        searchContent.RowDefinitions.Add(new() { Height = GridLength.Auto });
        searchContent.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        searchContent.RowDefinitions.Add(new() { Height = GridLength.Auto });
        searchContent.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var titleGrid = new Grid();
        titleGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var titles = new StackPanel { Spacing = 5 };
        var heading = Text("搜索在线文献", 22, 1);
        heading.FontWeight = FontWeights.SemiBold;
        titles.Children.Add(heading);
        titles.Children.Add(Text("用 OpenAlex 搜索文献，选择全文来源后直接阅读。", 12, .65));
        titleGrid.Children.Add(titles);
        var closeButton = Button("关闭");
        // Cancels the search, the download and the browser before handing control to the host, so
        // no late reply updates a panel that is being closed.
        closeButton.Click += (_, _) => { Cancel(); close(); };
        Grid.SetColumn(closeButton, 1);
        titleGrid.Children.Add(closeButton);

        var searchGrid = new Grid { ColumnSpacing = 10 };
        searchGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        searchGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        searchGrid.Children.Add(query);
        Grid.SetColumn(search, 1);
        searchGrid.Children.Add(search);

        var options = new Grid { ColumnSpacing = 10 };
        options.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        options.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        options.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        options.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The `Tag` strings are what `Source` returns; they are sent to the backend and compared
        // throughout the class.
        source.Items.Add(new ComboBoxItem { Content = "Sci-Hub", Tag = "sciHub" });
        source.Items.Add(new ComboBoxItem { Content = "公开 PDF", Tag = "openAccess" });
        source.SelectedIndex = 0;
        var sourceBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sourceBox.Children.Add(new TextBlock { Text = "全文来源", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        sourceBox.Children.Add(source);
        options.Children.Add(sourceBox);
        Grid.SetColumn(settingsToggle, 1);
        options.Children.Add(settingsToggle);
        Grid.SetColumn(openAccess, 3);
        options.Children.Add(openAccess);

        var configGrid = new Grid { ColumnSpacing = 8 };
        configGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        configGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        configGrid.Children.Add(address);
        var defaultAddress = Button("恢复默认");
        defaultAddress.Click += (_, _) => address.Text = "https://sci-hub.ru";
        Grid.SetColumn(defaultAddress, 1);
        configGrid.Children.Add(defaultAddress);
        settingsPanel.Children.Add(Text("Sci-Hub 地址", 11, .65));
        settingsPanel.Children.Add(configGrid);
        var keyGrid = new Grid { ColumnSpacing = 8 };
        keyGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        keyGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        keyGrid.Children.Add(apiKey);
        var keyLink = Button("获取 Key");
        keyLink.Click += async (_, _) => await LaunchAsync("https://openalex.org/settings/api");
        Grid.SetColumn(keyLink, 1);
        keyGrid.Children.Add(keyLink);
        settingsPanel.Children.Add(keyGrid);
        settingsPanel.Children.Add(keyState);
        var settingActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        settingActions.Children.Add(saveSettings);
        settingActions.Children.Add(clearKey);
        settingsPanel.Children.Add(settingActions);

        var status = new Grid { ColumnSpacing = 8 };
        status.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        status.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        status.Children.Add(Text("检索结果不代表所选来源已收录全文。", 11, .6));
        var statusActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusActions.Children.Add(searching);
        statusActions.Children.Add(searchStatus);
        statusActions.Children.Add(cancelSearch);
        Grid.SetColumn(statusActions, 1);
        status.Children.Add(statusActions);

        var headerContent = new StackPanel { Spacing = 14 };
        headerContent.Children.Add(titleGrid);
        headerContent.Children.Add(searchGrid);
        headerContent.Children.Add(options);
        headerContent.Children.Add(settingsPanel);
        headerContent.Children.Add(status);
        headerScroll = new ScrollViewer
        {
            Content = headerContent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        header = new Border
        {
            Child = headerScroll,
            Padding = new(22, 18, 22, 16),
            BorderThickness = new(0, 0, 0, 1)
        };
        searchContent.Children.Add(header);

        var resultsGrid = new Grid();
        resultsScroll = new ScrollViewer
        {
            Content = results,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        resultsGrid.Children.Add(resultsScroll);
        emptyTitle.FontWeight = FontWeights.SemiBold;
        emptyTitle.TextAlignment = emptyHint.TextAlignment = TextAlignment.Center;
        empty.Children.Add(ReaderIcons.Make("globe", 34));
        empty.Children.Add(emptyTitle);
        empty.Children.Add(emptyHint);
        empty.Children.Add(directOpen);
        empty.Children.Add(directCancel);
        empty.Children.Add(downloadHint);
        resultsGrid.Children.Add(empty);
        Grid.SetRow(resultsGrid, 1);
        searchContent.Children.Add(resultsGrid);

        error.Foreground = new SolidColorBrush(Colors.IndianRed);
        error.MaxLines = 4;
        error.TextTrimming = TextTrimming.CharacterEllipsis;
        errorPanel.Children.Add(error);
        // Three columns and two rows. The second row is used only when `UpdateHeaderLimit` moves
        // `external` below the other buttons on narrow widths.
        for (int i = 0; i < 3; i++)
            errorActions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        for (int i = 0; i < 2; i++) errorActions.RowDefinitions.Add(new() { Height = GridLength.Auto });
        errorActions.Children.Add(verify);
        Grid.SetColumn(tryPublic, 1);
        errorActions.Children.Add(tryPublic);
        Grid.SetColumn(external, 2);
        errorActions.Children.Add(external);
        errorPanel.Children.Add(errorActions);
        Grid.SetRow(errorPanel, 2);
        searchContent.Children.Add(errorPanel);
        footer = new Border
        {
            Child = Text("搜索词发送给 OpenAlex；Sci-Hub 获取全文时发送 DOI，公开 PDF 则请求来源链接。PDF 保存到本机后可翻译、批注。网页验证由你自行完成。", 11, .6),
            Padding = new(18), BorderThickness = new(0, 1, 0, 0)
        };
        Grid.SetRow(footer, 3);
        searchContent.Children.Add(footer);

        Id(query, "LiteratureQuery", "文献搜索词");
        Id(search, "LiteratureSearch", "搜索");
        Id(source, "LiteratureSource", "全文来源");
        Id(openAccess, "LiteratureOpenAccessOnly", "仅开放获取");
        Id(address, "LiteratureSciHubAddress", "Sci-Hub 地址");
        Id(apiKey, "LiteratureOpenAlexKey", "OpenAlex API Key");
        Id(saveSettings, "LiteratureSaveSettings", "保存检索配置");
        Id(verify, "LiteratureVerify", "在 App 中验证并继续");
        Id(directOpen, "LiteratureDirectDOI", "直接打开此 DOI 的全文");
        Id(resultsScroll, "LiteratureResults", "文献搜索结果");
        Id(loadMore, "LiteratureMore", "加载更多文献");
        Id(directCancel, "LiteratureCancelDownload", "取消全文下载");
        Id(tryPublic, "LiteratureTryPublicPDF", "尝试公开 PDF");

        // Editing the query makes the current results stale, so they are dropped and any running
        // search is cancelled. `filling` skips this while settings are loading.
        query.TextChanged += (_, _) => { if (!filling) ResetSearch(); };
        query.KeyDown += async (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // Marking Enter as handled stops the key from also reaching other handlers while the
            // search starts.
            e.Handled = true;
            await SearchAsync();
        };
        search.Click += async (_, _) => await SearchAsync();
        cancelSearch.Click += (_, _) => CancelSearch();
        openAccess.Checked += (_, _) => { if (!filling) ResetSearch(); };
        openAccess.Unchecked += (_, _) => { if (!filling) ResetSearch(); };
        // `CanOpen` and the card labels depend on `Source`, so the cards are rebuilt. The save
        // passes `includeInput` false, so only the source changes: the address sent is
        // `savedAddress` and the key is left out.
        source.SelectionChanged += async (_, _) =>
        {
            if (filling || disposed) return;
            ClearError();
            Render();
            await SaveSettingsAsync(false);
        };
        settingsToggle.Click += (_, _) =>
            settingsPanel.Visibility = settingsPanel.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        saveSettings.Click += async (_, _) => await SaveSettingsAsync(true);
        // `clearStoredKey` sends an empty key and uses `savedAddress` rather than the address box.
        clearKey.Click += async (_, _) => await SaveSettingsAsync(false, true);
        // `DirectWork` is rebuilt from the current query text, so this works only while the query
        // parses as a DOI.
        directOpen.Click += async (_, _) => { if (DirectWork is { } work) await OpenAsync(work); };
        directCancel.Click += (_, _) => CancelDownload();
        loadMore.Click += async (_, _) => await SearchAsync(true);
        // The clone is taken before `SelectedIndex` changes, because that change fires
        // `SelectionChanged`, whose `ClearError` sets `failedWork` to null. Setting index 1
        // switches to public PDF, so `OpenAsync` then checks `pdf_url` instead of the DOI.
        tryPublic.Click += async (_, _) =>
        {
            if (failedWork is not { } failed) return;
            var captured = (JsonObject)failed.DeepClone();
            source.SelectedIndex = 1;
            await OpenAsync(captured);
        };
        verify.Click += async (_, _) => await OpenBrowserAsync();
        external.Click += async (_, _) => { if (fallback is not null) await LaunchAsync(fallback.AbsoluteUri); };
        ActualThemeChanged += (_, _) => ApplyTheme();
        Loaded += (_, _) => query.Focus(FocusState.Programmatic);
        // The header's maximum height depends on the panel, footer and error-panel sizes, so any
        // of them resizing triggers a recalculation.
        SizeChanged += (_, _) => UpdateHeaderLimit();
        footer.SizeChanged += (_, _) => UpdateHeaderLimit();
        errorPanel.SizeChanged += (_, _) => UpdateHeaderLimit();
        Render();
        ApplyTheme();
    }

    /// <summary>
    /// Call once after construction. It loads the stored source, address and key state, and it
    /// unlocks the controls even when loading fails.
    /// </summary>
    internal async Task InitializeAsync()
    {
        try
        {
            var settings = await backend.CallAsync("literature_settings", null, lifetime.Token);
            // The panel may have been disposed while the call was pending; touching controls then
            // is pointless.
            if (disposed) return;
            // Suppresses the `SelectionChanged` save and the search resets that these assignments
            // would otherwise trigger.
            filling = true;
            try
            {
                // Any value other than "openAccess", including a missing one, selects Sci-Hub.
                source.SelectedIndex = String(settings, "source") == "openAccess" ? 1 : 0;
                address.Text = savedAddress = String(settings, "scihub_base_url", "https://sci-hub.ru");
                UpdateKeyState(settings);
            }
            finally { filling = false; }
            Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!disposed) ShowError(ex.Message); }
        finally
        {
            // Cleared in `finally`, so a failed load still leaves the panel usable with its
            // default values.
            loadingSettings = false;
            if (!disposed) { UpdateControls(); query.Focus(FocusState.Programmatic); }
        }
    }

    /// <summary>
    /// Falls back to "sciHub" when nothing is selected or the item has no string tag.
    /// </summary>
    private string Source => (source.SelectedItem as ComboBoxItem)?.Tag as string ?? "sciHub";

    /// <summary>
    /// When `LiteratureAddress.DOI` accepts the query, this builds a minimal work so that a DOI can
    /// be opened through `OpenAsync` without a search. For a parsed DOI d, the id is "doi:" + d and
    /// the landing page is d under the doi.org resolver. It returns a new object on every read.
    /// </summary>
    private JsonObject? DirectWork
    {
        get
        {
            var doi = LiteratureAddress.DOI(query.Text);
            return doi is null
                ? null
                : new JsonObject
                {
                    ["id"] = "doi:" + doi,
                    ["title"] = doi,
                    ["doi"] = doi,
                    ["authors"] = new JsonArray(),
                    ["landing_url"] = "https://doi.org/" + doi
                };
        }
    }

    /// <summary>
    /// Returns `fallback` when the node is null, the key is missing or the value is JSON null. A
    /// non-string value makes `GetValue&lt;string&gt;` throw.
    /// </summary>
    private static string String(JsonNode? item, string name, string fallback = "") =>
        item?[name]?.GetValue<string>() ?? fallback;

    private static Button Button(string title) => new()
    { Content = title, FontSize = 12, MinHeight = 28, Padding = new(10, 5, 10, 5) };

    private static TextBlock Text(string text, double size, double opacity = 1) =>
        new() { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    /// <summary>
    /// Sets both the UI Automation id and the accessible name.
    /// </summary>
    private static void Id(DependencyObject control, string id, string name)
    {
        AutomationProperties.SetAutomationId(control, id);
        AutomationProperties.SetName(control, name);
    }

    /// <summary>
    /// With `includeInput` true (the save button), this sends the trimmed address box and the key
    /// if one was typed. With false, it sends only the source plus `savedAddress`. `clearStoredKey`
    /// sends an empty key.
    /// </summary>
    private async Task SaveSettingsAsync(bool includeInput, bool clearStoredKey = false)
    {
        // Rejects a second save while one is pending, for example a source change during a button
        // save.
        if (disposed || savingSettings) return;
        savingSettings = true;
        UpdateControls();
        try
        {
            var parameters = new JsonObject
            {
                ["source"] = Source,
                ["scihub_base_url"] = includeInput ? address.Text.Trim() : savedAddress
            };
            // When neither branch applies, the key field is left out of the request entirely.
            if (clearStoredKey) parameters["openalex_api_key"] = "";
            else if (includeInput && apiKey.Password.Length > 0) parameters["openalex_api_key"] = apiKey.Password;
            var result = await backend.CallAsync("literature_save_settings", parameters, lifetime.Token);
            if (disposed) return;
            // The address the backend returns replaces both the stored copy and the text box; if
            // none is returned, the previous `savedAddress` is kept.
            savedAddress = String(result, "scihub_base_url", savedAddress);
            address.Text = savedAddress;
            // The typed key is wiped from the box once it has been sent, so it does not stay in
            // the control.
            if (includeInput || clearStoredKey) apiKey.Password = "";
            UpdateKeyState(result);
            // Only explicit saves clear the error; a source-change save leaves error handling to
            // the `SelectionChanged` handler.
            if (includeInput || clearStoredKey) ClearError();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!disposed) ShowError(ex.Message); }
        finally
        {
            savingSettings = false;
            if (!disposed) UpdateControls();
        }
    }

    private void UpdateKeyState(JsonNode? settings)
    {
        // Comparing with true treats a missing or null flag as no key.
        bool hasKey = settings?["openalex_has_key"]?.GetValue<bool>() == true;
        clearKey.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        keyState.Text = hasKey
            ? $"已保存 OpenAlex Key（{String(settings, "credential_storage", "凭据存储")}）；留空保留现有 Key。"
            : "匿名检索可直接使用；可选 API Key 可提高额度。";
    }

    /// <summary>
    /// Cancels any running search and returns to the empty, unsearched state.
    /// </summary>
    private void ResetSearch()
    {
        CancelSearch();
        works = [];
        page = 0;
        hasSearched = hasMore = false;
        ClearError();
        Render();
    }

    private async Task SearchAsync(bool more = false)
    {
        // Blank queries, loading settings and running downloads all block searching; the button's
        // `IsEnabled` mirrors these checks.
        if (disposed || loadingSettings || downloadId.Length > 0 || string.IsNullOrWhiteSpace(query.Text)) return;
        // Load-more needs a further page and no search already in flight; otherwise repeated
        // clicks would request the same page twice.
        if (more && (!hasMore || searchOperation is not null)) return;
        // Bumps `searchRevision` and cancels any earlier request before this one takes a new
        // revision.
        CancelSearch();
        if (!more)
        {
            works = [];
            page = 0;
            hasSearched = hasMore = false;
        }
        int revision = ++searchRevision;
        // A fresh search resets `page` to 0 and so asks for page 1. After page 1 has loaded,
        // load-more asks for page 2.
        int nextPage = page + 1;
        // Linked to `lifetime`, so `Dispose` also cancels this request.
        var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        searchOperation = operation;
        ClearError();
        Render();
        try
        {
            var result = await backend.CallAsync("literature_search", new JsonObject
            {
                ["query"] = query.Text.Trim(),
                ["page"] = nextPage,
                ["open_access_only"] = openAccess.IsChecked == true
            }, operation.Token);
            // Drops the reply if a newer search or a cancel happened meanwhile, even when the
            // backend ignored the token.
            if (disposed || revision != searchRevision || operation.IsCancellationRequested) return;
            // The key is the DOI, or the id when there is no DOI, compared case-insensitively. For
            // example, "10.1/ABC" and "10.1/abc" count as the same work, and later pages never
            // repeat earlier entries.
            var seen = works.OfType<JsonObject>().Select(work => String(work, "doi", String(work, "id")))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var work in result?["works"]?.AsArray().OfType<JsonObject>() ?? Array.Empty<JsonObject>())
            {
                if (seen.Add(String(work, "doi", String(work, "id"))))
                    works.Add(work.DeepClone());
            }
            // `page` advances only on success, so a failed load-more can be retried for the same
            // page.
            page = nextPage;
            hasMore = result?["has_more"]?.GetValue<bool>() == true;
            hasSearched = true;
            Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!disposed && revision == searchRevision) ShowError(ex.Message); }
        finally
        {
            // A newer search may already have replaced the field; only this operation's own entry
            // is cleared.
            if (ReferenceEquals(searchOperation, operation)) searchOperation = null;
            operation.Dispose();
            if (!disposed && revision == searchRevision) UpdateControls();
        }
    }

    /// <summary>
    /// `resolved` is the PDF address returned by the verification browser. When it is present, the
    /// backend receives it as `resolved_url`.
    /// </summary>
    private async Task OpenAsync(JsonObject work, string? resolved = null)
    {
        // `CanOpen` reads the current `Source`, so a work without a DOI cannot be opened while
        // Sci-Hub is selected.
        if (disposed || downloadId.Length > 0 || !CanOpen(work)) return;
        CancelSearch();
        ClearError();
        int revision = ++downloadRevision;
        // Lets the backend identify this download when the cleanup call follows a cancellation.
        string operationId = Guid.NewGuid().ToString();
        // Source and address are captured up front, so the catch block builds its fallback from
        // what was actually requested even if the user changes the controls during the download.
        var source = Source;
        var scihubBase = address.Text.Trim();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        downloadOperation = operation;
        // A non-empty id locks the UI and makes `Render` show the progress row on the matching
        // card. A direct-DOI work uses a "doi:" id, which no search card has unless a result
        // carries the same id.
        downloadId = String(work, "id");
        Render();
        try
        {
            var parameters = new JsonObject
            {
                ["work"] = work.DeepClone(), ["source"] = source,
                ["scihub_base_url"] = scihubBase,
                ["operation_id"] = operationId
            };
            if (resolved is not null) parameters["resolved_url"] = resolved;
            var result = await backend.CallAsync("literature_open", parameters, operation.Token);
            if (disposed || revision != downloadRevision || operation.IsCancellationRequested) return;
            // A browser requirement is not an exception. The work, the page to verify and the
            // public-PDF option are stored, and the message is shown so the verify, external and
            // try-public buttons appear.
            if (result?["requires_browser"]?.GetValue<bool>() == true)
            {
                failedWork = (JsonObject)work.DeepClone();
                fallback = LiteratureAddress.PublicURL(String(result, "page_url"));
                canTryPublic = result?["can_try_open_access"]?.GetValue<bool>() == true;
                ShowError(String(result, "message", "需要打开来源页面完成验证后继续。"));
                return;
            }
            string documentId = String(result?["document"], "id");
            // Anything other than a GUID id is treated as a failed download.
            if (!Guid.TryParse(documentId, out _))
                throw new InvalidOperationException("下载结果未返回有效文档，请重试。");
            await imported(documentId);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (!disposed && revision == downloadRevision)
            {
                failedWork = (JsonObject)work.DeepClone();
                // For Sci-Hub, the fallback is the article page built from the requested address
                // and DOI; otherwise it is the work's landing page, if that is accepted as a
                // public URL.
                fallback = source == "sciHub"
                    ? LiteratureAddress.ArticleURL(scihubBase, String(work, "doi"))
                    : LiteratureAddress.PublicURL(String(work, "landing_url"));
                // Offers the public-PDF retry only after a Sci-Hub failure on a work that has an
                // acceptable `pdf_url`.
                canTryPublic = source == "sciHub" && LiteratureAddress.PublicURL(String(work, "pdf_url")) is not null;
                ShowError(error.Message);
            }
        }
        finally
        {
            // Covers both a user cancel and disposal. No token is passed because `lifetime` may
            // already be cancelled, and cleanup failures are swallowed so the `finally` block
            // always completes.
            if (operation.IsCancellationRequested)
            {
                try
                {
                    await backend.CallAsync("literature_cleanup", new JsonObject
                    {
                        ["operation_id"] = operationId
                    });
                }
                catch { }
            }
            if (ReferenceEquals(downloadOperation, operation)) downloadOperation = null;
            operation.Dispose();
            // `CancelDownload` has already bumped the revision and cleared `downloadId`, so a
            // cancelled operation does not render again here.
            if (!disposed && revision == downloadRevision)
            {
                downloadId = "";
                Render();
            }
        }
    }

    /// <summary>
    /// Sci-Hub needs a valid DOI; public PDF needs a `pdf_url` accepted by
    /// `LiteratureAddress.PublicURL`.
    /// </summary>
    private bool CanOpen(JsonObject work) =>
        Source == "sciHub"
            ? LiteratureAddress.DOI(String(work, "doi")) is not null
            : LiteratureAddress.PublicURL(String(work, "pdf_url")) is not null;

    private async Task OpenBrowserAsync()
    {
        // Only one browser at a time, and only after a failure that left both a work and a page to
        // show.
        if (disposed || browser is not null || failedWork is not { } pending || fallback is null) return;
        // Cloned because `failedWork` may be cleared before verification finishes, for example by
        // `ClearError` inside `OpenAsync`.
        var captured = (JsonObject)pending.DeepClone();
        string articleDOI = String(pending, "doi");
        browser = new SciHubBrowserPanel(backend.DataRoot, articleDOI, fallback, String(pending, "title"),
            async url =>
            {
                CloseBrowser();
                if (disposed) return;
                await OpenAsync(captured, url.AbsoluteUri);
            }, CloseBrowser);
        browserHost.Children.Add(browser);
        browserHost.Visibility = Visibility.Visible;
        // The browser replaces the search view rather than overlaying it; `CloseBrowser` swaps
        // them back.
        searchContent.Visibility = Visibility.Collapsed;
        await browser.InitializeAsync();
    }

    private void CloseBrowser()
    {
        // Also works when no browser is open: the null-conditional skips `Dispose` and the host is
        // simply reset.
        browser?.Dispose();
        browser = null;
        browserHost.Children.Clear();
        browserHost.Visibility = Visibility.Collapsed;
        searchContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds every card from `works` on each call, so any state change that affects the labels
    /// or buttons needs a `Render`.
    /// </summary>
    private void Render()
    {
        results.Children.Clear();
        cards.Clear();
        int index = 0;
        foreach (var work in works.OfType<JsonObject>())
        {
            // Each card's click handler gets its own clone, unaffected by later changes to
            // `works`.
            var captured = (JsonObject)work.DeepClone();
            var content = new StackPanel { Spacing = 8 };
            var title = Text(String(work, "title"), 14, 1);
            title.FontWeight = FontWeights.SemiBold;
            content.Children.Add(title);
            // Shows at most five authors and appends " 等" when there are more. For example, seven
            // authors show the first five names followed by " 等".
            var authors = work["authors"]?.AsArray().Select(author => author?.GetValue<string>() ?? "").ToArray() ?? [];
            if (authors.Length > 0)
                content.Children.Add(Text(string.Join(" · ", authors.Take(5)) + (authors.Length > 5 ? " 等" : ""), 11, .6));
            // Empty publication or year entries are filtered out so no stray separator appears.
            var meta = new[] { String(work, "publication"), work["year"]?.ToString() ?? "" }.Where(s => s.Length > 0);
            content.Children.Add(Text(string.Join(" · ", meta), 11, .6));
            var doi = String(work, "doi");
            if (doi is not null && doi.Length > 0) content.Children.Add(Text("DOI：" + doi, 11, .6));
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            // The card being downloaded shows a progress text and a cancel button instead of the
            // open button.
            if (downloadId == String(work, "id"))
            {
                row.Children.Add(Text("正在下载并校验 PDF…", 11, .6));
                var cancel = Button("取消下载");
                cancel.Click += (_, _) => CancelDownload();
                Grid.SetColumn(cancel, 1);
                row.Children.Add(cancel);
            }
            else
            {
                // The label reflects both the source and whether `CanOpen` passes, so a Sci-Hub
                // card without a DOI hints at switching to public PDF.
                row.Children.Add(Text(CanOpen(work) ? Source == "sciHub" ? "通过 Sci-Hub 获取全文" : "公开 PDF" : Source == "sciHub" ? "没有 DOI，可尝试公开 PDF 来源" : "未提供公开 PDF", 11, .6));
                if (CanOpen(work))
                {
                    var open = Button("打开全文");
                    // Disabled while another work is downloading; the downloading card itself took
                    // the branch above.
                    open.IsEnabled = downloadId.Length == 0;
                    Id(open, "LiteratureOpen-" + index, "打开全文：" + String(work, "title"));
                    open.Click += async (_, _) => await OpenAsync(captured);
                    Grid.SetColumn(open, 1);
                    row.Children.Add(open);
                }
            }
            // A landing button is added only when the URL is accepted by `PublicURL`;
            // `LaunchAsync` checks it again.
            if (LiteratureAddress.PublicURL(String(work, "landing_url")) is { } landing)
            {
                var link = Button("原文页面");
                link.Click += async (_, _) => await LaunchAsync(landing.AbsoluteUri);
                Grid.SetColumn(link, 2);
                row.Children.Add(link);
            }
            content.Children.Add(row);
            var border = new Border { Child = content, Padding = new(16), CornerRadius = new(10) };
            cards.Add(border);
            results.Children.Add(border);
            index++;
        }
        // `loadMore` is one reused button, re-added after the cards because `Clear` above removed
        // it.
        if (hasMore)
        {
            loadMore.HorizontalAlignment = HorizontalAlignment.Center;
            results.Children.Add(loadMore);
        }
        empty.Visibility = works.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        resultsScroll.Visibility = works.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        emptyTitle.Text = hasSearched ? "没有找到匹配的文献" : "从一个标题或 DOI 开始";
        emptyHint.Text = hasSearched
            ? "试试英文标题、较短的关键词，或取消“仅开放获取”。"
            : "例如：Ten Simple Rules for Better Figures\n或 10.1371/journal.pcbi.1003833";
        directOpen.Content = downloadId.Length == 0 ? "直接打开此 DOI 的全文" : "正在打开全文…";
        downloadHint.Text = downloadId.Length > 0 ? "正在查找并校验 PDF。" : "无需等待 OpenAlex 返回检索结果。";
        // Direct opening is offered only for Sci-Hub, and only while the query parses as a DOI.
        directOpen.Visibility = downloadHint.Visibility = Source == "sciHub" && DirectWork is not null
            ? Visibility.Visible : Visibility.Collapsed;
        directCancel.Visibility = downloadId.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // New cards have no background until `ApplyTheme` runs, and the new state must also be
        // reflected in the controls.
        ApplyTheme();
        UpdateControls();
    }

    private void UpdateControls()
    {
        bool downloading = downloadId.Length > 0;
        bool searching = searchOperation is not null;
        // Inputs lock during downloads, saves and the initial settings load. Searching itself is
        // still allowed during a save.
        source.IsEnabled = openAccess.IsEnabled = query.IsEnabled = !downloading && !savingSettings && !loadingSettings;
        search.IsEnabled = !disposed && !loadingSettings && !downloading && !string.IsNullOrWhiteSpace(query.Text);
        directOpen.IsEnabled = !disposed && !downloading;
        // Blocks clicks on the whole settings panel, including the default-address and get-key
        // buttons, which have no enabled flag of their own.
        settingsPanel.IsHitTestVisible = !downloading && !savingSettings;
        saveSettings.IsEnabled = clearKey.IsEnabled = address.IsEnabled = apiKey.IsEnabled = !loadingSettings && !downloading && !savingSettings;
        loadMore.IsEnabled = !downloading && !searching;
        this.searching.Visibility = cancelSearch.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        this.searching.IsActive = searching;
        searchStatus.Text = searching ? "正在搜索…" : hasSearched ? $"已显示 {works.Count} 条结果" : "";
        // Verification needs the Sci-Hub source, a fallback page and a failed work with a valid
        // DOI.
        verify.Visibility = Source == "sciHub" && fallback is not null && failedWork is { } failed && LiteratureAddress.DOI(String(failed, "doi")) is not null
            ? Visibility.Visible : Visibility.Collapsed;
        external.Visibility = fallback is null ? Visibility.Collapsed : Visibility.Visible;
        tryPublic.Visibility = canTryPublic ? Visibility.Visible : Visibility.Collapsed;
        tryPublic.IsEnabled = !downloading;
        verify.IsEnabled = !downloading;
    }

    /// <summary>
    /// Besides hiding the panel, this drops the failure state that drives the verify, external and
    /// try-public buttons.
    /// </summary>
    private void ClearError()
    {
        errorPanel.Visibility = Visibility.Collapsed;
        failedWork = null;
        fallback = null;
        canTryPublic = false;
        UpdateHeaderLimit();
    }

    /// <summary>
    /// The tooltip carries the full text, because the visible text is trimmed after four lines.
    /// </summary>
    private void ShowError(string text)
    {
        error.Text = text;
        ToolTipService.SetToolTip(error, text);
        errorPanel.Visibility = Visibility.Visible;
        UpdateControls();
        UpdateHeaderLimit();
    }

    private void UpdateHeaderLimit()
    {
        // Skips the calculation before the first layout, when `ActualHeight` is still 0.
        if (ActualHeight <= 0) return;
        // Below a width of 660, `external` moves to the second row and spans two columns, with
        // spacing between the rows.
        bool compact = ActualWidth < 660;
        Grid.SetRow(external, compact ? 1 : 0);
        Grid.SetColumn(external, compact ? 0 : 2);
        Grid.SetColumnSpan(external, compact ? 2 : 1);
        external.HorizontalAlignment = HorizontalAlignment.Left;
        errorActions.RowSpacing = compact ? 7 : 0;
        double bottom = Math.Max(50, footer.ActualHeight);
        double tip = errorPanel.Visibility == Visibility.Visible
            ? Math.Max(70, errorPanel.ActualHeight + 14) : 0;
        // The header gets what is left after the footer (at least 50), the visible error panel (at
        // least 70) and a fixed 134, but never less than 130. For example, with a height of 700, a
        // footer of 60 and an error panel of 80, the tip is 94 and the limit is 700-60-94-134=412.
        headerScroll.MaxHeight = Math.Max(130, ActualHeight - bottom - tip - 134);
    }

    /// <summary>
    /// Only addresses accepted by `PublicURL` reach the system browser. A false launch result and
    /// an exception both show the same message.
    /// </summary>
    private async Task LaunchAsync(string address)
    {
        var uri = LiteratureAddress.PublicURL(address);
        if (uri is null) { ShowError("来源链接不是有效的 HTTPS 公共地址。"); return; }
        try { if (!await global::Windows.System.Launcher.LaunchUriAsync(uri)) ShowError("无法打开系统浏览器，请稍后重试。"); }
        catch { if (!disposed) ShowError("无法打开系统浏览器，请稍后重试。"); }
    }

    /// <summary>
    /// Creates fresh brushes on each call and recolours every card, so it runs after each `Render`
    /// as well as on theme changes.
    /// </summary>
    private void ApplyTheme()
    {
        bool dark = ActualTheme == ElementTheme.Dark;
        Background = new SolidColorBrush(dark ? global::Windows.UI.Color.FromArgb(255, 31, 31, 31)
            : global::Windows.UI.Color.FromArgb(255, 245, 245, 245));
        var border = new SolidColorBrush(dark ? global::Windows.UI.Color.FromArgb(255, 58, 58, 58)
            : global::Windows.UI.Color.FromArgb(255, 220, 220, 220));
        header.BorderBrush = footer.BorderBrush = border;
        foreach (var card in cards)
            card.Background = new SolidColorBrush(dark
                ? global::Windows.UI.Color.FromArgb(255, 41, 41, 41) : Colors.White);
    }

    /// <summary>
    /// Bumping the revision makes a reply that arrives late be ignored even if cancellation is not
    /// honoured. The operation's own `finally` disposes the token source.
    /// </summary>
    private void CancelSearch()
    {
        searchRevision++;
        searchOperation?.Cancel();
        searchOperation = null;
        if (!disposed) UpdateControls();
    }

    /// <summary>
    /// Clears `downloadId` right away so the UI unlocks before the backend returns.
    /// `downloadOperation` is left for `OpenAsync`'s `finally` to clear and dispose.
    /// </summary>
    private void CancelDownload()
    {
        downloadRevision++;
        downloadOperation?.Cancel();
        downloadId = "";
        if (!disposed) Render();
    }

    /// <summary>
    /// Stops all activity but leaves the panel usable, unlike `Dispose`.
    /// </summary>
    internal void Cancel()
    {
        CancelSearch();
        CancelDownload();
        CloseBrowser();
    }

    /// <summary>
    /// Repeated calls do nothing. `disposed` is set first so that callbacks still pending skip
    /// their UI updates. Cancelling `lifetime` also cancels every linked search and download
    /// source, and the password box is emptied.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Cancel();
        lifetime.Cancel();
        lifetime.Dispose();
        apiKey.Password = "";
    }
}
