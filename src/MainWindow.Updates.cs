/*
 * Runs the in-app update flow for the main window. A modal dialog asks the backend to check for,
 * download or cancel an update, while a background loop polls the backend's update snapshot and
 * redraws the dialog from its latest phase. The dialog handlers and the poll loop share local
 * state: the snapshot, the phase string, the pending flags and the error messages. Closing the
 * dialog stops polling, waits for the loop to finish and asks the backend to cancel. If
 * installation was requested, the downloaded installer is then checked again and launched before
 * the window closes. The rest of the file holds small list, language, zoom and page handlers, plus
 * a closing guard that delays closing until reading positions are saved.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    private async Task ShowUpdatesAsync()
    {
        // The updatesDialogOpen flag set next is cleared only in the finally block, so a second
        // call returns here for as long as the dialog is open.
        if (updatesDialogOpen || updateInstallPreparing || windowClosed) return;
        updatesDialogOpen = true;
        using var polling = new CancellationTokenSource();
        // Stored on the window so WindowClosed can cancel the poll loop; the finally block clears
        // it only if it still points at this instance.
        updatesPolling = polling;
        var current = new TextBlock { Text = $"当前版本 {AppVersion.Display}（{AppVersion.BuildNumber}）", FontSize = 12, Opacity = .65 };
        var heading = new TextBlock { Text = "正在检查更新…", FontSize = 16, TextWrapping = TextWrapping.Wrap };
        var details = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, IsIndeterminate = true, Visibility = Visibility.Collapsed };
        var notes = new HyperlinkButton { Content = "查看更新说明", Padding = new(0), Visibility = Visibility.Collapsed };
        // Clamps the root width minus 100 into 250..440; for example, a 1000-wide root gives 440
        // and a 300-wide root gives 200, which becomes 250.
        var content = new StackPanel { Spacing = 12, Width = Math.Max(250, Math.Min(440, root.ActualWidth - 100)) };
        content.Children.Add(current); content.Children.Add(heading); content.Children.Add(bar); content.Children.Add(details); content.Children.Add(notes);
        content.Children.Add(new TextBlock { Text = "下载和安装均由你确认。更新包会校验发布签名与 SHA-256；安装器目前没有 Windows 发行者签名。", FontSize = 11, Opacity = .65, TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog { XamlRoot = root.XamlRoot, Title = "PageBridge 更新", Content = content, CloseButtonText = "关闭", DefaultButton = ContentDialogButton.None };
        AutomationProperties.SetAutomationId(dialog, "UpdatesDialog");
        AutomationProperties.SetAutomationId(heading, "UpdateState");
        AutomationProperties.SetAutomationId(details, "UpdateDetails");
        AutomationProperties.SetAutomationId(bar, "UpdateProgress");
        AutomationProperties.SetAutomationId(notes, "UpdateReleaseNotes");
        // state holds the backend phase names. requestPending disables buttons while a check or
        // download request is in flight, and cancelPending does the same during a cancel.
        // installRequested delays installation until after the dialog has closed.
        JsonNode snapshot = null; var state = "checking"; bool requestPending = false, cancelPending = false; var installRequested = false;
        string commandError = null, pollError = null;
        Task? pollTask = null;
        // Rebuilds every visible part of the dialog from state and the latest snapshot. Any phase
        // not listed, such as "idle", falls through to the up-to-date wording.
        async Task Refresh()
        {
            var visible = state is "available" or "downloading" or "downloaded" or "failed" or "cancelled";
            // The release-notes link is offered only in phases where a release is known, and only
            // if notes_url is non-blank.
            var hasNotes = visible && !string.IsNullOrWhiteSpace(snapshot?["notes_url"]?.GetValue<string>());
            heading.Text = state switch { "checking" => "正在检查更新…", "available" => "发现新版本", "downloading" => "正在下载更新…", "downloaded" => "更新已校验", "failed" => "更新操作失败", "cancelled" => "下载已取消", _ => "已是最新版本" };
            AutomationProperties.SetName(heading, heading.Text);
            details.Text = state switch
            {
                "available" => $"{Text(snapshot, "release_name")}\n需下载 {MainWindow.Bytes(snapshot?["download_bytes"]?.GetValue<long>())}；下载完成前可取消。",
                "downloading" => $"{(int?)snapshot?["progress"] ?? 0}% · {MainWindow.Bytes(snapshot?["downloaded_bytes"]?.GetValue<long>())} / {MainWindow.Bytes(snapshot?["download_bytes"]?.GetValue<long>())}",
                "downloaded" => $"{Text(snapshot, "release_name")}\n{MainWindow.Bytes(snapshot?["download_bytes"]?.GetValue<long>())}。点击开始会退出应用并打开安装向导；安装前会再次校验哈希。",
                "failed" => Text(snapshot, "error"),
                "cancelled" => "未完成的下载已经清理，之后可以重新检查。",
                _ => $"PageBridge {AppVersion.Display} 已是可用更新中最新的版本。"
            };
            // Backend guidance is appended to the text chosen for the current phase.
            if (!string.IsNullOrWhiteSpace(snapshot?["action_guidance"]?.GetValue<string>()))
                details.Text += "\n" + Text(snapshot, "action_guidance");
            // A command error is placed above the phase details and stays there until something
            // sets commandError to null.
            if (commandError != null) details.Text = $"{commandError}\n\n{details.Text}";
            bar.Visibility = state is "checking" or "downloading" ? Visibility.Visible : Visibility.Collapsed;
            bar.IsIndeterminate = state == "checking";
            // Without a progress field the value is 100 in the downloaded phase and 0 otherwise,
            // although the bar is only visible while checking or downloading.
            bar.Value = (double?)snapshot?["progress"] ?? (state == "downloaded" ? 100 : 0);
            notes.Visibility = hasNotes ? Visibility.Visible : Visibility.Collapsed;
            // The link gets a target only when notes_url parses as an absolute URI; otherwise it
            // stays visible with no target.
            notes.NavigateUri = hasNotes && Uri.TryCreate(Text(snapshot, "notes_url"), UriKind.Absolute, out var notesUri) ? notesUri : null;
            AutomationProperties.SetLiveSetting(heading, AutomationLiveSetting.Polite);
            UpdateCommandsAsync();
        }
        // A null button text hides that button. The primary button is download in "available" and
        // install in "downloaded". The secondary button is cancel while downloading, hidden while
        // checking or preparing an install, and re-check otherwise.
        async void UpdateCommandsAsync()
        {
            var busy = UpdateInstallBusy;
            var checkingOrInstalling = state == "checking" || updateInstallPreparing;
            dialog.PrimaryButtonText = state == "available" ? "开始下载" :
                state == "downloaded" ? "开始安装" : null;
            // Install is also disabled while UpdateInstallBusy is true, the same condition that
            // makes InstallUpdateAsync throw.
            dialog.IsPrimaryButtonEnabled = dialog.PrimaryButtonText != null && !requestPending && !cancelPending &&
                !checkingOrInstalling && (state != "downloaded" || !busy);
            dialog.SecondaryButtonText = state == "downloading" ? "取消下载" : checkingOrInstalling ? null : "检查更新";
            dialog.IsSecondaryButtonEnabled = dialog.SecondaryButtonText != null && !requestPending && !cancelPending;
        }
        // The first redraw shows the checking state. The poll loop starts before update_check is
        // awaited, so snapshots keep arriving while that call runs.
        dialog.Opened += async (_, _) =>
        {
            try { await Refresh(); }
            catch (Exception e) { state = "failed"; requestPending = false; await Refresh(); commandError = e.Message; await Refresh(); }
            // The loop runs on the thread pool and reads state across threads. It waits 1 s
            // between polls while downloading and 2 s otherwise, and exits when the delay or the
            // backend call is cancelled.
            pollTask = Task.Run(async () =>
            {
                while (!polling.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(state == "downloading" ? 1 : 2), polling.Token); }
                    catch (OperationCanceledException) { break; }
                    JsonNode current;
                    try { current = await backend.CallAsync("update_snapshot", null, polling.Token); }
                    catch (OperationCanceledException) { break; }
                    catch (Exception e) { commandError = pollError = e.Message; DispatcherQueue.TryEnqueue(async () =>
                    { await Refresh(); }); continue; }
                    // Snapshots are applied on the UI thread and dropped once the window has
                    // closed or the dialog is no longer open.
                    DispatcherQueue.TryEnqueue(async () =>
                    {
                        if (windowClosed || !updatesDialogOpen) return;
                        snapshot = current;
                        // Only an error that came from a failed poll is cleared by a later
                        // successful poll; an error from a button command stays.
                        if (commandError == pollError) commandError = null;
                        // A missing phase becomes "idle", which Refresh shows as up to date.
                        state = (string)current?["phase"] ?? "idle";
                        // Any phase other than downloading ends a pending request or cancel and
                        // re-enables the buttons; while downloading, both flags stay as they are.
                        if (state != "downloading") { requestPending = false; cancelPending = false; }
                        // Redraw errors are swallowed so the queued callback never throws.
                        try { await Refresh(); } catch { }
                    });
                }
            });
            // state is already "failed" if the first redraw threw, and then no check is sent.
            if (state == "checking")
            {
                requestPending = true; await Refresh();
                // Closing the dialog does not abort this call; the update_cancel sent in the
                // finally block below handles the backend side.
                try { await backend.CallAsync("update_check", null, CancellationToken.None); }
                catch (Exception e) { state = "failed"; requestPending = false; commandError = e.Message; await Refresh(); }
            }
            else requestPending = false;
        };
        // A download keeps the dialog open through args.Cancel. An install click lets the dialog
        // close, and installRequested makes ShowUpdatesAsync start the install afterwards. The
        // deferral holds the dialog's decision until the handler completes.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var d = args.GetDeferral();
            try
            {
                if (state == "available")
                {
                    args.Cancel = true; requestPending = true; await Refresh();
                    await backend.CallAsync("update_download", null, CancellationToken.None);
                }
                else if (state == "downloaded") { installRequested = true; }
            }
            catch (Exception e) { state = "failed"; requestPending = false; commandError = e.Message; await Refresh(); }
            finally { d.Complete(); }
        };
        dialog.SecondaryButtonClick += async (_, args) =>
        {
            // Cancelling a download does not set args.Cancel, so the dialog closes once
            // update_cancel returns or fails.
            if (state == "downloading")
            {
                var d = args.GetDeferral(); cancelPending = true; await Refresh();
                try { await backend.CallAsync("update_cancel", null, CancellationToken.None); }
                catch (Exception e) { commandError = e.Message; }
                finally { d.Complete(); }
            }
            else
            {
                // A re-check keeps the dialog open, returns to the checking phase and clears the
                // previous error before sending update_check.
                var d = args.GetDeferral(); args.Cancel = true; state = "checking"; commandError = null; requestPending = true; await Refresh();
                try { await backend.CallAsync("update_check", null, CancellationToken.None); }
                catch (Exception e) { state = "failed"; requestPending = false; commandError = e.Message; await Refresh(); }
                finally { d.Complete(); }
            }
        };
        try { await ShowDialogAsync(dialog); }
        finally
        {
            // The loop is cancelled and awaited before the flags are reset, so it has stopped
            // polling by the time updatesDialogOpen becomes false.
            polling.Cancel();
            if (pollTask != null) await pollTask;
            // Sent on every close while the window is still open; failures are ignored.
            if (!windowClosed) { try { await backend.CallAsync("update_cancel", null, CancellationToken.None); } catch { } }
            if (updatesPolling == polling) updatesPolling = null;
            updatesDialogOpen = false;
        }
        // Runs only after the dialog has closed and its flags are cleared; exceptions from the
        // install propagate to the caller.
        if (installRequested && !windowClosed) await InstallUpdateAsync();
    }

    private async Task InstallUpdateAsync()
    {
        // Refuses while other work is running; if CloseSettingsAsync returns false, the install is
        // abandoned without a message.
        if (UpdateInstallBusy) throw new InvalidOperationException("请先结束翻译、助手回答或其他正在处理的操作，再安装更新。");
        if (!await CloseSettingsAsync()) return;
        var message = "将退出 PageBridge 并打开新版安装向导。文档、批注与设置会保留。";
        if (assistantPanel.HasDraft) message += "\n\n助手输入框还有未发送的问题；继续会放弃这份草稿。";
        var confirm = new ContentDialog { XamlRoot = root.XamlRoot, Title = "安装更新？", Content = message, PrimaryButtonText = "安装并退出", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close };
        AutomationProperties.SetAutomationId(confirm, "UpdateInstallConfirmation");
        if (await ShowDialogAsync(confirm) != ContentDialogResult.Primary) return;
        // Busy state is checked again because other work may have started while the confirmation
        // dialog was awaited.
        if (UpdateInstallBusy || windowClosed) throw new InvalidOperationException("当前仍有任务在处理，请稍后重试安装。");
        // While this flag is set, Closing cancels window close and the update dialog hides its
        // buttons. Input is disabled and the reading timer is stopped before the final save.
        updateInstallPreparing = true;
        interactionHost.IsEnabled = false;
        readingTimer?.Stop();
        status.Text = "正在保存阅读位置并校验更新包…";
        try
        {
            await PersistReadingAsync();
            // Installation continues only if every pending reading position was saved and no save
            // is still running.
            if (pendingReading.Count != 0 || savingReading)
                throw new InvalidOperationException("阅读位置未保存成功，已暂停安装。请稍后重试。");
            var prepared = await backend.CallAsync("update_prepare_install", null, CancellationToken.None);
            long expectedBytes = prepared?["bytes"]?.GetValue<long>() ?? 0;
            string expectedHash = Text(prepared, "sha256");
            // Rejects the prepared data unless the size is 1 to 2147483648 bytes (2^31), the hash
            // is exactly 64 hex digits and the build is newer than the running build.
            if (expectedBytes <= 0 || expectedBytes > 2147483648 || expectedHash.Length != 64 ||
                !expectedHash.All(Uri.IsHexDigit) ||
                (prepared?["build"]?.GetValue<int>() ?? 0) <= AppVersion.BuildNumber)
                throw new InvalidOperationException("更新包校验信息无效，已停止安装。");
            var updatesDirectory = Path.Combine(backend.DataRoot, "updates");
            // Only the file name is taken from the backend path. It must equal
            // PageBridge-{version}-{first 16 hash characters}-setup.exe, compared ignoring case,
            // and it is then resolved under DataRoot/updates.
            var fileName = Path.GetFileName(Text(prepared, "path"));
            if (!string.Equals(fileName, $"PageBridge-{Text(prepared, "version")}-{expectedHash[..16]}-setup.exe",
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("更新安装包路径无效。");
            var path = Path.Combine(updatesDirectory, fileName);
            // Neither the updates folder nor the installer may be a reparse point such as a
            // symbolic link or junction.
            foreach (var candidate in new[] { updatesDirectory, path })
                if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("更新缓存包含链接，请重新下载。");
            // The handle stays open with FileShare.Read through hashing and Process.Start, so no
            // other handle can open the file for writing in between.
            using var locked = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            if (locked.Length != expectedBytes) throw new InvalidOperationException("更新包长度已变化，请重新下载。");
            var observed = await SHA256.HashDataAsync(locked);
            // The hash is compared in fixed time against the decoded 32-byte expected value.
            if (!CryptographicOperations.FixedTimeEquals(observed, Convert.FromHexString(expectedHash)))
                throw new InvalidOperationException("更新包内容已变化，请重新下载。");
            // A final busy and closed check runs just before launching.
            if (windowClosed || UpdateInstallBusy) throw new InvalidOperationException("检测到新的任务，已暂停安装。");
            using var installer = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path)
            });
            if (installer == null)
                throw new InvalidOperationException("安装器未能启动，当前应用保持打开。");
            // allowClose makes Closing skip all of its guards.
            allowClose = true;
            Close();
        }
        finally
        {
            // This runs after both success and failure; if the window is still open, input is
            // re-enabled and the timer restarts when positions are still pending.
            updateInstallPreparing = false;
            if (!windowClosed)
            {
                interactionHost.IsEnabled = true;
                if (pendingReading.Count > 0) readingTimer?.Start();
            }
        }
    }
    private static readonly (string Title, string Value, string Glyph)[] LibraryFilters =
    [
        ("全部文档", "all", "stack"), ("未分类", "unfiled", "tray"),
        ("收藏", "favorites", "star"), ("最近", "recent", "clock"), ("回收站", "trash", "trash")
    ];
    /// <summary>
    /// Shared by LanguagePicker and LanguageCombo, in display order.
    /// </summary>
    private static readonly (string Code, string Name)[] Languages =
    [
        ("en", "英语"), ("zh", "简体中文"), ("zh-TW", "繁体中文"), ("ja", "日语"), ("ko", "韩语"),
        ("fr", "法语"), ("de", "德语"), ("es", "西班牙语"), ("ru", "俄语")
    ];
    /// <summary>
    /// Ignored while loading; the list is refreshed before the selection is reconciled.
    /// </summary>
    private async void Search(object _, TextChangedEventArgs __) { if (!loading) { RefreshList(); await Attempt(ReconcileSelectionAsync); } }
    private async void LibrarySelected(object _, SelectionChangedEventArgs __) { if (!loading && library.SelectedItem is ListViewItem { Tag: JsonObject doc }) await Attempt(() => OpenAsync(doc)); }
    private void ModeChanged(object _, SelectionChangedEventArgs __) => ApplyMode();
    internal static ComboBox LanguagePicker()
    {
        var picker = new ComboBox { Width = 120, FontSize = 12 };
        // The leading "any" entry has an empty tag, so PickerValue returns "" for it.
        picker.Items.Add(new ComboBoxItem { Content = "任意", Tag = "" });
        foreach (var item in Languages) picker.Items.Add(new ComboBoxItem { Content = item.Name, Tag = item.Code });
        picker.SelectedIndex = 0;
        return picker;
    }

    /// <summary>
    /// Returns "" when nothing is selected or the tag is not a string.
    /// </summary>
    internal static string PickerValue(ComboBox picker) =>
        (picker.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Falls back to the first item, the "any" entry in LanguagePicker, when no tag matches.
    /// </summary>
    internal static void SelectPickerValue(ComboBox picker, string code) =>
        picker.SelectedItem = picker.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == code) ??
            picker.Items[0];

    private void ZoomChanged(object _, SelectionChangedEventArgs __)
    {
        var text = (zoom.SelectedItem)?.ToString() ?? "";
        // A label like "125%" becomes 1.25; the fit-width label maps to 1.
        if (double.TryParse(text.TrimEnd('%'), out var percent)) SetReaderZoom(percent / 100);
        else if (text == "适合宽度") SetReaderZoom(1);
    }
    private Task HandleZoomWheel(double change)
    {
        // Adds the wheel delta to the current magnification.
        SetReaderZoom(magnification + change);
        return Task.CompletedTask;
    }
    /// <summary>
    /// The slider value is truncated to an int, so 3.7 jumps to page 3.
    /// </summary>
    private void PageChanged(object _, EventArgs __) { if (!loading && selected != null && !double.IsNaN(page.Value)) JumpToPage((int)page.Value); }
    internal static ComboBox LanguageCombo(string initial)
    {
        var combo = new ComboBox { Width = 175, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (code, name) in Languages) combo.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        // This combo has no "any" entry, so an unmatched initial code selects the first language,
        // "en".
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == initial) ?? combo.Items[0];
        return combo;
    }
    internal static Grid Labeled(string caption, FrameworkElement control)
    {
        var grid = new Grid();
        // The caption takes the remaining width and the control sits in the auto-sized right
        // column.
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = caption, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(control, 1); grid.Children.Add(control);
        return grid;
    }
    internal static string LanguageCode(ComboBox picker) => (string)((ComboBoxItem)picker.SelectedItem).Tag;
    internal static void RecordUpdateCheck(string state)
    {
        // Forwarded only when the running Application is an App.
        if (Application.Current is App app) app.RecordUpdateCheck(state);
    }
    private async void SelectedPageTranslate(object _, RoutedEventArgs __) => await Attempt(() => RunTranslationAsync(null));
    private void PaneActivated(ContinuousPdfPane pages) => ActivateOriginal();
    private void RenderFailure(string message) => status.Text = "预览加载失败：" + message;
    private void PanesSynchronized(object _, RoutedEventArgs __) { SynchronizeReaders(); UpdatePDFPaneLabels(); }
    /// <summary>
    /// windowClosed is set first so queued update callbacks and the install flow see it before the
    /// panels and backend are disposed.
    /// </summary>
    private void WindowClosed(object _, WindowEventArgs __) { windowClosed = true; updatesPolling?.Cancel(); documentSearchCancellation?.Cancel(); readingTimer?.Stop(); assistantPanel.Dispose(); annotationsPanel.Dispose(); originalPages.Clear(); structuredReading.Clear(); backend.Dispose(); }
    private async void Closing(AppWindow _, AppWindowClosingEventArgs e)
    {
        // Checks run in order: allowed close, install preparation, translation, export, then
        // unsaved reading positions.
        if (allowClose) return;
        if (updateInstallPreparing) { e.Cancel = true; status.Text = "正在校验更新包，请稍候。"; return; }
        if (translationCancellation != null || translationPreparing) { e.Cancel = true; status.Text = "请先结束或取消翻译，任务结束后再关闭窗口。"; return; }
        if (exportCancellation != null) { e.Cancel = true; status.Text = "请先等待导出完成或取消导出，再关闭窗口。"; return; }
        if (pendingReading.Count == 0 && !savingReading) return;
        // With reading positions pending, the first close is cancelled, input is blocked,
        // positions are saved, and Close is called again with allowClose set.
        e.Cancel = true;
        // Further close requests during that save are cancelled without starting another save.
        if (closingAfterReading) return;
        closingAfterReading = true;
        root.IsHitTestVisible = false;
        readingTimer?.Stop();
        await PersistReadingAsync();
        allowClose = true;
        Close();
    }
    private async void Initialized(object _, RoutedEventArgs __) { await Attempt(async () =>
    {
        // Recovery and reload run inside Attempt; the startup update check below starts afterwards
        // whatever their outcome, without being awaited.
        sizing ??= new WindowSizing(this, root.XamlRoot.RasterizationScale);
        await backend.CallAsync("recover");
        await ReloadAsync();
    }); CheckStartupUpdatesAsync(); }

    private sealed record TranslationChoice(string Source, string Target, string Pages,
        IReadOnlyList<string> GlossaryIds = null, bool Append = false, bool TranslateTables = true);
}
