/*
 * Runs a chat about one bound document against the backend. BindAsync loads the stored
 * conversation with "load_chat". SendAsync posts a question with page and selection context to
 * "ask", shows streamed stage and progress messages in the status line, and appends the answer
 * with its citations; SaveAsync then writes a size-capped tail with "save_chat". Render rebuilds
 * every bubble from the messages array and then refreshes the context label and control states. A
 * revision counter, bumped on every bind to a new id, lets late async continuations see they
 * belong to an earlier binding and drop their results.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;

namespace PageBridge.Windows;

/// <summary>The 助手 tab of the reading inspector: questions about the bound document, answers with cited pages.</summary>
internal sealed class AssistantPanel : Grid, IDisposable
{
    // Measured with escaped non-ASCII (an overestimate), so save_chat stays well under the 64 KB request limit.
    private const int SaveBudget = 40_000;
    private readonly BackendClient backend;
    private readonly Action<int> navigate;
    /// <summary>
    /// Both return zero-based page indexes; the label and citation links add one for display.
    /// </summary>
    private readonly Func<int> currentPage, selectionPage;
    private readonly Func<string> selectedText;
    private readonly Func<string, Task<bool>> saveNote;
    private readonly Func<ContentDialog, Task<ContentDialogResult>> showDialog;
    /// <summary>
    /// Captured in the constructor so the ask progress callback can post status updates back to the
    /// panel's thread.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue dispatcher;
    /// <summary>
    /// Cancelled only by Dispose; load and save calls pass its token directly, and each ask links
    /// to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly StackPanel conversation = new() { Spacing = 10, Padding = new(12) };
    private readonly ScrollViewer scroll;
    private readonly TextBlock empty = new()
    { FontSize = 12, Opacity = .6, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new(24), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock status = Text("", 11, .7);
    private readonly TextBox input = new()
    {
        PlaceholderText = "就这份文档提问（Enter 发送，Shift+Enter 换行）", AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap, MaxLength = 4000, MinHeight = 64, MaxHeight = 160, FontSize = 13
    };
    private readonly TextBlock context = Text("", 11, .6);
    private readonly Button send = Button("发送"), stop = Button("停止"), clear = Button("清空对话");
    /// <summary>
    /// Objects with "role" and "text", plus "citations" on assistant replies; Render draws only
    /// from this array and SaveAsync persists it.
    /// </summary>
    private JsonArray messages = [];
    /// <summary>
    /// Set only while an ask is in flight; IsBusy, the send and clear gates and the stop button's
    /// visibility all read it.
    /// </summary>
    private CancellationTokenSource? asking;
    private string documentId = "", documentName = "";
    /// <summary>
    /// Selection pinned by UseSelectionContext with its page; cleared by a send, by binding another
    /// document, or by RefreshContext when a different non-blank selection appears.
    /// </summary>
    private string? contextText;
    /// <summary>
    /// Incremented on each bind to a new id; async work captures it and compares afterwards.
    /// </summary>
    private int contextPage, revision;
    /// <summary>
    /// True while load_chat is outstanding; blocks send and clear but leaves the input editable.
    /// </summary>
    private bool loading, disposed;

    internal AssistantPanel(BackendClient backend, Action<int> navigate, Func<int> currentPage, Func<string> selectedText,
        Func<string, Task<bool>> saveNote, Func<ContentDialog, Task<ContentDialogResult>> showDialog, Func<int> selectionPage)
    {
        (this.backend, this.navigate, this.currentPage, this.selectedText) = (backend, navigate, currentPage, selectedText);
        (this.saveNote, this.showDialog, this.selectionPage) = (saveNote, showDialog, selectionPage);
        dispatcher = DispatcherQueue;
        // Row 0 (star) holds the conversation, row 1 the status line with stop and clear, row 2
        // the composer.
        foreach (var height in new[] { new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            RowDefinitions.Add(new() { Height = height });
        context.TextWrapping = TextWrapping.NoWrap;
        context.TextTrimming = status.TextTrimming = TextTrimming.CharacterEllipsis;
        context.VerticalAlignment = status.VerticalAlignment = VerticalAlignment.Center;
        status.MaxLines = 3;
        scroll = new ScrollViewer { Content = conversation, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The scroll viewer and the empty-state text share one cell, so the text overlays the
        // conversation area when there are no messages.
        Children.Add(Row(0, new(0), (scroll, 0, 1), (empty, 0, 1)));
        Children.Add(Row(1, new(12, 6, 12, 4), (status, 0, 1), (stop, 1, 0), (clear, 2, 0)));
        // In the composer the input spans both columns of row 0, and the context label and the
        // send button share row 1.
        var composer = Row(2, new(12, 4, 12, 12), (input, 0, 1), (send, 1, 0));
        composer.RowSpacing = 6;
        composer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        composer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetColumnSpan(input, 2);
        composer.Children.Add(context);
        Grid.SetRow(context, 1);
        Grid.SetRow(send, 1);
        Children.Add(composer);
        AutomationProperties.SetName(input, "向助手提问");
        AutomationProperties.SetName(scroll, "助手对话");
        input.TextChanged += (_, _) => UpdateControls();
        input.PreviewKeyDown += async (_, e) =>
        {
            // Shift+Enter falls through so the multi-line TextBox inserts a newline; Handled is
            // set before the await so a plain Enter adds no line break.
            if (e.Key != VirtualKey.Enter || InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down)) return;
            e.Handled = true;
            await SendAsync();
        };
        send.Click += async (_, _) => await SendAsync();
        // Cancels only the linked source of the current ask; SendAsync's catch turns the resulting
        // cancellation into the stopped message.
        stop.Click += (_, _) => asking?.Cancel();
        clear.Click += async (_, _) => await ClearAsync();
        // With no document bound yet, this shows the open-a-document text and disables every
        // control but the panel itself.
        Render();
    }

    public bool HasDraft => !string.IsNullOrWhiteSpace(input.Text);

    public bool IsBusy => asking is not null;

    /// <summary>
    /// Binding the same id only updates the name and the context label. A new id cancels any ask,
    /// empties the conversation and, unless the id is empty, loads the stored chat. Example: bind A
    /// (revision 1), then B (revision 2) before A's load returns; A's continuation sees 1 ≠ 2 and
    /// leaves B's state untouched.
    /// </summary>
    public async Task BindAsync(string id, string name)
    {
        if (disposed) return;
        documentName = name;
        if (id == documentId) { RefreshContext(); return; }
        int rev = ++revision;
        asking?.Cancel();
        documentId = id;
        messages = [];
        contextText = null;
        status.Text = "";
        loading = id.Length > 0;
        Render();
        if (!loading) return;
        status.Text = "正在载入对话…";
        try
        {
            var result = await backend.CallAsync("load_chat", new JsonObject { ["document_id"] = id }, lifetime.Token);
            if (disposed || rev != revision) return;
            // DeepClone detaches the saved messages from the response tree; a JsonNode can have
            // only one parent, so adding the original nodes elsewhere would throw.
            messages = result?["messages"] is JsonArray saved ? (JsonArray)saved.DeepClone() : [];
            status.Text = "";
        }
        // Forget the binding, so nothing overwrites the stored conversation and the next bind loads it again.
        catch (Exception error) { if (!disposed && rev == revision) { documentId = ""; status.Text = error.Message; } }
        finally { if (!disposed && rev == revision) { loading = false; Render(); } }
    }

    /// <summary>
    /// Shows what the next question will send. The pinned text wins, then a live non-blank
    /// selection with its page, then just the current page. Example: a pinned "abc" on page index 4
    /// shows 3 characters on page 5. The count uses the trimmed length.
    /// </summary>
    public void RefreshContext()
    {
        if (disposed) return;
        if (documentId.Length == 0) { context.Text = ""; return; }
        string now = selectedText();
        if (contextText is not null && !string.IsNullOrWhiteSpace(now) && now != contextText) contextText = null;
        var (text, page) = contextText is not null ? (contextText, contextPage)
            : !string.IsNullOrWhiteSpace(now) ? (now, selectionPage()) : ("", currentPage());
        int count = text.Trim().Length;
        context.Text = count > 0 ? $"选中的 {count} 字 · 第 {page + 1} 页" : $"第 {page + 1} 页";
    }

    public void UseSelectionContext()
    {
        if (disposed) return;
        string text = selectedText();
        // A blank selection removes the pin; contextPage is still updated but is read only while a
        // pin exists.
        contextText = string.IsNullOrWhiteSpace(text) ? null : text;
        contextPage = selectionPage();
        RefreshContext();
        input.Focus(FocusState.Programmatic);
    }

    private async Task SendAsync()
    {
        string question = input.Text.Trim();
        if (disposed || loading || asking is not null || documentId.Length == 0 || question.Length == 0) return;
        // Without a pin the live selection is sent; the question page is always the current page,
        // independent of the selection page.
        string selected = contextText ?? selectedText();
        int page = currentPage(), selPage = contextText is not null ? contextPage : selectionPage();
        (string id, int rev) = (documentId, revision);
        var asked = new JsonObject { ["role"] = "user", ["text"] = question };
        // The question is added before the call so it appears at once; the catch removes this
        // exact object if the ask fails.
        messages.Add(asked);
        contextText = null;
        input.Text = "";
        // Linked to lifetime so Dispose also aborts the ask, while the stop button cancels only
        // this request.
        var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        asking = operation;
        status.Text = "正在回答…";
        Render();
        try
        {
            var result = await backend.CallAsync("ask", new JsonObject
            {
                ["document_id"] = id, ["question"] = question, ["page"] = page,
                ["selected_text"] = string.IsNullOrWhiteSpace(selected) ? "" : selected, ["selection_page"] = selPage
            }, operation.Token, e =>
            {
                // Only stage and progress events with a non-empty message reach the status line;
                // the identity check drops late events from a request that has finished or been
                // replaced.
                if (String(e, "type") is "stage" or "progress" && String(e, "message") is { Length: > 0 } message)
                    dispatcher.TryEnqueue(() => { if (!disposed && ReferenceEquals(asking, operation)) status.Text = message; });
                return Task.CompletedTask;
            });
            // A rebind during the ask discards the answer, so it is never attached to another
            // document's conversation.
            if (disposed || rev != revision) return;
            messages.Add(new JsonObject
            {
                ["role"] = "assistant", ["text"] = String(result, "answer"),
                ["citations"] = result?["citations"] is JsonArray cited ? cited.DeepClone() : new JsonArray()
            });
            status.Text = "";
            // Cleared before Render so the controls re-enable, and before the save so the chat
            // counts as idle while it is written.
            asking = null;
            Render();
            // Saves with the id and revision captured at send time, not the fields, which a bind
            // may since have changed.
            await SaveAsync(id, rev);
        }
        catch (Exception error)
        {
            if (disposed || rev != revision) return;
            messages.Remove(asked);
            // Restores the question only if the user has not typed a new draft meanwhile.
            if (input.Text.Length == 0) input.Text = question;
            status.Text = error is OperationCanceledException ? "已停止" : error.Message;
        }
        finally
        {
            // BindAsync cancels but does not clear asking, so this block is what releases it; for
            // a stale revision only UpdateControls runs, because the new binding renders its own
            // messages.
            if (ReferenceEquals(asking, operation)) asking = null;
            operation.Dispose();
            if (!disposed) { if (rev == revision) Render(); else UpdateControls(); }
        }
    }

    /// <summary>
    /// Keeps the newest messages that fit the budget. Walking from newest to oldest, it adds each
    /// message's serialized length plus one and stops at the first that would exceed 40,000.
    /// Example: sizes 30,000, 8,000 and 5,000 from oldest to newest give 5,001 and then 13,002;
    /// adding the oldest reaches 43,003, so only the last two are saved, in their original order.
    /// </summary>
    private async Task SaveAsync(string id, int rev)
    {
        if (disposed) return;
        var kept = new List<JsonNode>();
        int size = 0;
        foreach (var message in messages.OfType<JsonObject>().Reverse())
        {
            if ((size += message.ToJsonString().Length + 1) > SaveBudget) break;
            // Cloned because these nodes already belong to messages.
            kept.Insert(0, message.DeepClone());
        }
        try { await backend.CallAsync("save_chat", new JsonObject { ["document_id"] = id, ["messages"] = new JsonArray(kept.ToArray()) }, lifetime.Token); }
        catch (Exception error) { if (!disposed && rev == revision) status.Text = "对话未保存：" + error.Message; }
    }

    private async Task ClearAsync()
    {
        // The state is checked again after the dialog, because a bind or an ask may start while it
        // is open.
        if (disposed || loading || asking is not null || documentId.Length == 0) return;
        int rev = revision;
        if (await showDialog(new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "清空对话？", Content = "将删除这份文档与助手的全部对话，无法撤销。",
            PrimaryButtonText = "清空", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close
        }) != ContentDialogResult.Primary || disposed || rev != revision || asking is not null) return;
        messages = [];
        status.Text = "";
        Render();
        // Persisting the empty array is what deletes the stored conversation; the revision check
        // above ensures documentId is still the confirmed one.
        await SaveAsync(documentId, rev);
    }

    /// <summary>
    /// Rebuilds the whole conversation tree on every call, then updates the empty-state text, the
    /// context label and the controls, and jumps to the bottom.
    /// </summary>
    private void Render()
    {
        conversation.Children.Clear();
        foreach (var message in messages.OfType<JsonObject>())
        {
            string text = String(message, "text");
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(Text(text, 13));
            bool user = String(message, "role") == "user";
            if (!user)
            {
                foreach (var citation in message["citations"] as JsonArray ?? [])
                {
                    // Citations without a non-negative integer page are skipped; the link passes
                    // that zero-based page to navigate.
                    if (citation?["page"] is not JsonValue value || !value.TryGetValue(out int page) || page < 0) continue;
                    var link = new HyperlinkButton { Content = $"第 {page + 1} 页", FontSize = 12, Padding = new(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Top };
                    link.Click += (_, _) => navigate(page);
                    var quote = Text(String(citation, "text"), 11, .65);
                    quote.MaxLines = 2;
                    quote.TextTrimming = TextTrimming.CharacterEllipsis;
                    quote.VerticalAlignment = VerticalAlignment.Center;
                    content.Children.Add(Row(0, new(0), (link, 0, 0), (quote, 1, 1)));
                }
                var note = Button("存为笔记");
                note.HorizontalAlignment = HorizontalAlignment.Left;
                // Each note button captures its own reply text and stays disabled for blank
                // replies.
                note.IsEnabled = text.Trim().Length > 0;
                note.Click += async (_, _) =>
                {
                    try { if (await saveNote(text) && !disposed) status.Text = "已存为笔记"; }
                    catch (Exception error) { if (!disposed) status.Text = error.Message; }
                };
                content.Children.Add(note);
            }
            conversation.Children.Add(new Border
            {
                Child = content, Padding = new(10), CornerRadius = new(8),
                Margin = user ? new(36, 0, 0, 0) : new(0, 0, 12, 0),
                HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(user ? global::Windows.UI.Color.FromArgb(35, 10, 132, 255) : global::Windows.UI.Color.FromArgb(22, 128, 128, 128))
            });
        }
        // Three states: no document, loading (blank text), or a prompt naming the bound document.
        empty.Text = documentId.Length == 0 ? "打开文档后可以向助手提问。" : loading ? "" : $"就《{documentName}》提问，回答会标出引用的页码。";
        empty.Visibility = messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshContext();
        UpdateControls();
        // Layout is forced first so ScrollableHeight includes the new bubbles; the final true
        // skips the scroll animation.
        scroll.UpdateLayout();
        scroll.ChangeView(null, scroll.ScrollableHeight, null, true);
    }

    private void UpdateControls()
    {
        bool busy = asking is not null, ready = !disposed && documentId.Length > 0 && !loading;
        // The input needs only a bound document, so a draft can be typed while loading or
        // answering; send also needs a non-blank draft.
        input.IsEnabled = !disposed && documentId.Length > 0;
        send.IsEnabled = ready && !busy && HasDraft;
        clear.IsEnabled = ready && !busy && messages.Count > 0;
        stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    // A grid for the given row; each child goes to its column, which is star-sized when flagged 1, else auto.
    private static Grid Row(int row, Thickness padding, params (FrameworkElement element, int column, int star)[] children)
    {
        var grid = new Grid { ColumnSpacing = 8, Padding = padding };
        foreach (var (element, column, star) in children)
        {
            while (grid.ColumnDefinitions.Count <= column) grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            if (star == 1) grid.ColumnDefinitions[column].Width = new(1, GridUnitType.Star);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        Grid.SetRow(grid, row);
        return grid;
    }

    /// <summary>
    /// Yields "" when the node is null, the key is missing or the value is not a string.
    /// </summary>
    private static string String(JsonNode? item, string name) =>
        item?[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static Button Button(string title) => new()
    { Content = title, FontSize = 12, MinHeight = 28, Padding = new(10, 5, 10, 5) };

    private static TextBlock Text(string text, double size, double opacity = 1) =>
        new() { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    public void Dispose()
    {
        // Repeat calls return early; later async continuations see the flag and stop touching the
        // UI.
        if (disposed) return;
        disposed = true;
        asking?.Cancel();
        lifetime.Cancel();
    }
}
