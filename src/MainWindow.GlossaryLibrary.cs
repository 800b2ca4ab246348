/*
 * Two modal dialogs are driven here. The update dialog sends actions to the backend and polls its
 * status every half second. The glossary library loads, edits, creates, copies, deletes, imports
 * and exports glossaries through backend calls. In the update dialog, RunAsync and PollAsync share
 * the snapshot, commandError and cancelPending fields and both call Render, with requestPending
 * keeping a poll from overlapping a user action. In the glossary library, each action that leaves
 * or reads the current glossary first awaits SaveAsync and stops when it returns false, while
 * LoadAsync records the loaded values and sets which controls are editable.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using WinRT.Interop;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class UpdateWindow
    {
        /// <summary>
        /// The last good snapshot is kept so the dialog still shows the last known state; only when
        /// none has arrived yet is one with state "error" created, so Render always has a state to
        /// draw. A failure also ends any pending cancel.
        /// </summary>
        public void HandlePollFailure(Exception error)
        {
            commandError = error.Message;
            snapshot ??= new JsonObject { ["state"] = "error" };
            cancelPending = false;
            Render();
        }
        /// <summary>
        /// A call made while another action is in flight, or after polling was cancelled, is
        /// dropped. Render runs before the await so the busy state shows, and again in finally so
        /// the busy flag clears even when the call throws. Errors that arrive after the window
        /// closed are ignored.
        /// </summary>
        public async Task RunAsync(string action)
        {
            if (requestPending || polling.IsCancellationRequested) return;
            requestPending = true;
            commandError = null;
            Render();
            try
            {
                snapshot = await owner.backend!.CallAsync(action);
            }
            catch (Exception error)
            {
                if (!owner.windowClosed) HandlePollFailure(error);
            }
            finally
            {
                requestPending = false;
                Render();
            }
        }
        /// <summary>
        /// Task.Delay throws OperationCanceledException when the polling token is cancelled, which
        /// ends the loop quietly. Ticks that land while an action is pending are skipped, so a poll
        /// result never overwrites the action's own reply.
        /// </summary>
        public async Task PollAsync()
        {
            try
            {
                while (!polling.IsCancellationRequested)
                {
                    await Task.Delay(500, polling.Token);
                    if (requestPending) continue;
                    try
                    {
                        snapshot = await owner.backend!.CallAsync("update_status");
                        var current = Text(snapshot, "state");
                        // While the backend is still checking or downloading, an old error is
                        // cleared. Any other state means a requested cancel has taken effect, so
                        // cancelPending is reset.
                        if (current is "checking" or "downloading") commandError = null;
                        else cancelPending = false;
                        Render();
                    }
                    catch (Exception error)
                    {
                        // A failed poll only reports the error; the loop keeps running and retries
                        // on the next tick.
                        if (!owner.windowClosed && !polling.IsCancellationRequested)
                            HandlePollFailure(error);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (!owner.windowClosed && !polling.IsCancellationRequested)
                    HandlePollFailure(error);
            }
        }
        /// <summary>
        /// A check starts only from a resting state, so an update already downloading or ready is
        /// not restarted when the dialog opens. Polling starts only after both awaits finish.
        /// </summary>
        public async void Opened(ContentDialog d, ContentDialogOpenedEventArgs e)
        {
            await RunAsync("update_status");
            if (state is "idle" or "error" or "cancelled" or "current")
                await RunAsync("update_check");
            pollTask = PollAsync();
        }
        /// <summary>
        /// In the ready state the click is allowed to close the dialog unless an install or request
        /// is busy, and installRequested records that the close means install. In every other state
        /// the dialog stays open and the deferral is held until RunAsync finishes: available starts
        /// a download, anything else starts a check.
        /// </summary>
        public async void Primary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (state == "ready")
            {
                args.Cancel = owner.UpdateInstallBusy || requestPending;
                installRequested = !args.Cancel;
                return;
            }
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                cancelPending = false;
                await RunAsync(state == "available" ? "update_download" : "update_check");
            }
            finally { deferral.Complete(); }
        }
        public async void Secondary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // cancelPending is set before RunAsync, so it is already true when RunAsync renders.
            // PollAsync clears it once the state leaves checking and downloading.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                cancelPending = true;
                await RunAsync("update_cancel");
            }
            finally { deferral.Complete(); }
        }
    }

    private sealed partial class GlossaryLibrary
    {
        public MainWindow owner = null!;
        public ListView list = null!;
        public TextBlock message = null!;
        public TextBlock count = null!;
        /// <summary>
        /// Set while the list selection is changed from code, so SelectionChanged ignores the event
        /// that raises.
        /// </summary>
        public bool suppress;
        /// <summary>
        /// These loaded fields are read back from the controls at the end of LoadAsync, after the
        /// editors and pickers are filled.
        /// </summary>
        public string? loadedId;
        public string? loadedName;
        public bool loadedBuiltin;
        public string? loadedText;
        public string? loadedSource;
        public string? loadedTarget;
        public TextBox nameBox = null!;
        public TextBox textBox = null!;
        public TextBlock conflicts = null!;
        public ComboBox sourcePicker = null!;
        public ComboBox targetPicker = null!;
        public TextBlock languages = null!;
        public Button delete = null!;
        public Button copy = null!;
        public Button export = null!;
        public Flyout deleteFlyout = null!;
        /// <summary>
        /// The glossary to select when the dialog opens; Loaded passes it to ReloadAsync.
        /// </summary>
        public string? initialId;
        public bool extracting;
        public ContentDialog dialog = null!;

        /// <summary>
        /// Notices are dimmed to 0.65 opacity, while Failure shows errors at full opacity.
        /// </summary>
        public void Notice(string note)
        {
            message.Text = note;
            message.Opacity = 0.65;
        }
        public void Failure(Exception error)
        {
            message.Text = error.Message;
            message.Opacity = 1;
        }
        /// <summary>
        /// At most five conflicts are listed. For example, 7 conflicts show five entries followed
        /// by " 等 7 处", and none leaves the text empty.
        /// </summary>
        public void Count()
        {
            count.Text = loadedBuiltin
                ? $"{GlossaryEntries(textBox.Text)} 条 · 内置术语表不能修改，点“复制”生成可编辑的副本"
                : $"{GlossaryEntries(textBox.Text)} 条 · 切换术语表或点“完成”时保存";
            var conflict = GlossaryConflicts(textBox.Text);
            conflicts.Text = conflict.Count == 0 ? ""
                : "同一原文写了不同译法，翻译时以最后一行为准：" + string.Join("；", conflict.Take(5))
                    + (conflict.Count > 5 ? $" 等 {conflict.Count} 处" : "");
        }
        public async Task LoadAsync(string? selectId)
        {
            // With no glossary selected, the editors are cleared and treated like a built-in one,
            // so all of them become read-only. The pickers keep their current values.
            if (selectId == null)
            {
                nameBox.Text = textBox.Text = "";
                loadedBuiltin = true;
            }
            else
            {
                // If this call throws, the exception reaches the caller before anything below
                // runs, so the previous glossary stays the loaded one.
                var detail = await owner.backend!.CallAsync("glossary_get", new JsonObject { ["glossary_id"] = selectId });
                loadedBuiltin = Flag(detail, "builtin");
                nameBox.Text = Text(detail, "name");
                textBox.Text = Text(detail, "text");
                SelectPickerValue(sourcePicker, Text(detail, "source_language"));
                SelectPickerValue(targetPicker, Text(detail, "target_language"));
            }
            loadedId = selectId;
            loadedName = nameBox.Text;
            loadedText = textBox.Text;
            loadedSource = PickerValue(sourcePicker);
            loadedTarget = PickerValue(targetPicker);
            nameBox.IsReadOnly = loadedBuiltin;
            textBox.IsReadOnly = loadedBuiltin;
            // The language pickers are enabled only for an editable, existing glossary. Copy and
            // export need an id, and delete also needs it not to be built-in.
            sourcePicker.IsEnabled = targetPicker.IsEnabled = !loadedBuiltin && selectId != null;
            languages.Text = loadedBuiltin ? "" : "翻译时只列出语言对相符的术语表";
            delete.IsEnabled = selectId != null && !loadedBuiltin;
            copy.IsEnabled = export.IsEnabled = selectId != null;
            Count();
            Notice("");
        }
        public async void Add(object s, RoutedEventArgs e)
        {
            if (!await SaveAsync()) return;
            try
            {
                var created = await owner.backend!.CallAsync("glossary_create",
                    new JsonObject { ["name"] = "新术语表" });
                // The name box is focused with all its text selected, so typing replaces the
                // default name at once.
                await ReloadAsync(Text(created, "id"));
                nameBox.Focus(FocusState.Programmatic);
                nameBox.SelectAll();
            }
            catch (Exception error) { Failure(error); }
        }
        public async void Duplicate(object s, RoutedEventArgs e)
        {
            // Nothing happens without a loaded glossary or when the save is refused.
            if (loadedId == null || !await SaveAsync()) return;
            try
            {
                var copy = await owner.backend!.CallAsync("glossary_duplicate",
                    new JsonObject { ["glossary_id"] = loadedId });
                await ReloadAsync(Text(copy, "id"));
            }
            catch (Exception error) { Failure(error); }
        }
        public async void Delete(object s, RoutedEventArgs e)
        {
            // The confirmation flyout closes first. No save is attempted because the glossary is
            // being removed.
            deleteFlyout.Hide();
            if (loadedId == null) return;
            try
            {
                await owner.backend!.CallAsync("glossary_delete",
                    new JsonObject { ["glossary_id"] = loadedId });
                // loadedId is cleared right after the delete succeeds, so the deleted id is no
                // longer treated as loaded while the list reloads.
                loadedId = null;
                await ReloadAsync(null);
            }
            catch (Exception error) { Failure(error); }
        }
        public async void Import(object s, RoutedEventArgs e)
        {
            if (!await SaveAsync()) return;
            try
            {
                var files = await new FileOpenPicker(owner.AppWindow.Id)
                {
                    FileTypeFilter = { ".txt", ".csv", ".tsv" },
                }.PickMultipleFilesAsync();
                string? first = null;
                var problems = new List<string>();
                // Each file is imported on its own. A failing file adds its message to the problem
                // list and the rest go on. first keeps the id of the earliest successful import,
                // which becomes the selection.
                foreach (var picked in files)
                    try
                    {
                        var imported = await owner.backend!.CallAsync("glossary_import",
                            new JsonObject { ["path"] = picked.Path });
                        first ??= Text(imported, "id");
                    }
                    catch (Exception error) { problems.Add(error.Message); }
                // The reload runs before the problems are shown, because LoadAsync ends with
                // Notice("") and would otherwise erase them.
                if (first != null) await ReloadAsync(first);
                if (problems.Count > 0)
                {
                    message.Text = string.Join(" ", problems);
                    message.Opacity = 1;
                }
            }
            catch (Exception error) { Failure(error); }
        }
        public async void Export(object s, RoutedEventArgs e)
        {
            if (loadedId == null || !await SaveAsync()) return;
            try
            {
                var destination = await new FileSavePicker(owner.AppWindow.Id)
                {
                    SuggestedFileName = loadedName,
                    DefaultFileExtension = ".txt",
                    FileTypeChoices =
                    {
                        { "文本文件", new List<string> { ".txt" } },
                        { "表格文件（CSV）", new List<string> { ".csv" } },
                    },
                }.PickSaveFileAsync();
                // A cancelled picker returns without exporting or showing a notice.
                if (destination?.Path == null) return;
                await owner.backend!.CallAsync("glossary_export", new JsonObject
                {
                    ["glossary_id"] = loadedId, ["destination"] = destination.Path,
                });
                Notice("已导出：" + destination.Path);
            }
            catch (Exception error) { Failure(error); }
        }
        public void TextChanged(object s, TextChangedEventArgs e) => Count();
        public async void SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // Changing the highlighted row programmatically when a save is refused
            // would reload the other glossary and silently discard these edits.
            // Keep the current row, announce why the switch is prevented, and retry
            // when the user selects the same row after fixing the problem. A failed load keeps the row the same way.
            if (suppress || list.SelectedItem is not ListViewItem item
                || (string?)item.Tag == loadedId) return;
            // A successful save and load returns here. A refused save or a failed load falls
            // through, and the previous row is selected again.
            if (await SaveAsync())
            {
                try { await LoadAsync((string?)item.Tag); return; }
                catch (Exception error) { Failure(error); }
            }
            // If no row carries loadedId, FirstOrDefault yields null and the selection is cleared.
            suppress = true;
            list.SelectedItem = list.Items.OfType<ListViewItem>()
                .FirstOrDefault(item => item.Tag as string == loadedId);
            suppress = false;
        }
        public async void ClosingAsync(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            // The deferral holds the dialog open until the save finishes. A refused save cancels
            // the close, so unsaved edits are not lost.
            var deferral = args.GetDeferral();
            try { if (!await SaveAsync()) args.Cancel = true; }
            finally { deferral.Complete(); }
        }
        public async void Loaded(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // A load failure is shown in the message line instead of escaping the async void
            // handler.
            try { await ReloadAsync(initialId); } catch (Exception error) { Failure(error); }
        }
        public async void Extract(object s, RoutedEventArgs e)
        {
            // extracting is set before Hide, so it is already true when the dialog closes.
            if (await SaveAsync()) { extracting = true; dialog.Hide(); }
        }
    }
}
