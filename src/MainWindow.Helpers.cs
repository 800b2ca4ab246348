/*
 * Small nested helper objects for MainWindow, each holding the state that a predicate, callback or
 * event handler needs and calling back into the owning window. The filters test JSON nodes against
 * a set of known ids or a page number. LinkOpener and ReadingPaneHandlers route reading-pane
 * actions to the original-page view or the system launcher. TermSuggestionDialog fills a checklist
 * from backend term suggestions and sends the checked terms when the primary button is clicked.
 * DocumentPicker records the clicked search result and then closes its dialog.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class NewIdFilter
    {
        /// <summary>
        /// IsNew keeps only nodes whose "id" is not in this set, so entries already present are
        /// filtered out.
        /// </summary>
        public required HashSet<string> known;
        public bool IsNew(JsonNode? node) => !known.Contains(Text(node, "id"));
    }

    private sealed class BookmarkFilter
    {
        public int number;
        public required HashSet<string> known;

        /// <summary>
        /// Both conditions must hold; a node without a "page" value gives null, which never equals
        /// number, so it is excluded.
        /// </summary>
        public bool IsBookmarkOnPage(JsonNode? node) => Text(node, "kind") == "bookmark" && node?["page"]?.GetValue<int>() == number;
        public bool IsNew(JsonNode? node) => !known.Contains(Text(node, "id"));
    }

    private sealed class LinkOpener
    {
        public required JsonNode link;
        public required MainWindow owner;

        public async Task OpenAsync()
        {
            // The original pane is activated before either branch runs, including for links that
            // are later rejected.
            owner.ActivateOriginal();
            // Page links navigate inside the reading view and skip the URL checks; they must carry
            // a numeric "page" value.
            if (Text(link, "kind") == "page")
            {
                owner.NavigateReading(link["page"]!.GetValue<int>());
                return;
            }
            // Only absolute http, https and mailto URIs with no user-info part are launched;
            // anything else returns silently. For example, a file URI fails the scheme test, and a
            // web URL with a name before "@" fails the user-info test.
            if (!Uri.TryCreate(Text(link, "url"), UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http" or "mailto") || uri.UserInfo.Length > 0) return;
            // A false result from the launcher is reported as an exception with a user-facing
            // message.
            if (!await global::Windows.System.Launcher.LaunchUriAsync(uri))
                throw new InvalidOperationException("无法打开此链接，请检查默认浏览器。");
        }
    }

    private sealed class ReadingPaneHandlers
    {
        public required MainWindow owner;
        public required Grid header;
        public required FrameworkElement originalHeader;

        /// <summary>
        /// Makes the structured view the active pane: it clears the original pages' selection,
        /// refreshes the selection tools, then reports the structured view's current page.
        /// </summary>
        public void OnStructuredActivated()
        {
            if (!owner.HasReading) return;
            owner.structuredActive = true;
            owner.originalPages.ClearSelection();
            owner.UpdateSelectionTools();
            owner.AcceptReadingPosition(owner.structuredReading.CurrentPage);
        }

        public void OnStructuredScrolled()
        {
            owner.UpdatePDFPaneLabels();
            // Labels refresh on every scroll. Position handling is skipped while pages are being
            // bound, with no selection or reading, or when the structured pane is not active.
            if (owner.bindingPages || owner.selected == null || !owner.HasReading || !owner.structuredActive) return;
            // The original view follows the structured scroll position only when sync is on and
            // mode index 1 is selected.
            if (owner.sync.IsOn && owner.mode.SelectedIndex == 1) owner.originalPages.MoveTo(owner.structuredReading.Position);
            owner.AcceptReadingPosition(owner.structuredReading.CurrentPage);
        }

        public void OnPreviewFailed(string message) => owner.status.Text = "预览加载失败：" + message;

        public void OnPageNoticeClick(object sender, RoutedEventArgs e) => owner.structuredReading.CurrentPageDetails()?.ShowAt(owner.readingPageNotice);

        public void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero height from an unmeasured layout is ignored, so the original header keeps its
            // last height.
            if (header.ActualHeight > 0) originalHeader.Height = header.ActualHeight;
        }

        /// <summary>
        /// number is zero-based: the page box and Jump both receive number + 1, while the search
        /// hit below uses number itself.
        /// </summary>
        public void ShowSource(int number, JsonArray? bbox)
        {
            if (owner.selected == null) return;
            // Mode index 2 is switched to 1 before the original pane is activated.
            if (owner.mode.SelectedIndex == 2) owner.mode.SelectedIndex = 1;
            owner.ActivateOriginal();
            owner.page.Value = number + 1;
            owner.originalPages.Jump(number + 1);
            // The four values are read as left, top, right, bottom and turned into width and
            // height. For example, [10, 20, 110, 70] gives a rect at (10, 20) that is 100 wide and
            // 50 high. It is set as the only search hit and then revealed.
            if (bbox?.Count == 4)
            {
                var left = bbox[0]!.GetValue<double>();
                var top = bbox[1]!.GetValue<double>();
                var rect = new PdfRect(left, top, bbox[2]!.GetValue<double>() - left, bbox[3]!.GetValue<double>() - top);
                var hit = new JsonObject { ["page"] = number, ["rects"] = new JsonArray(rect.ToJson()) };
                owner.originalPages.SetSearchHits(new JsonArray(hit));
                owner.originalPages.RevealSearchHit(hit);
            }
        }

        public Task Translate(string id) => owner.Attempt(() => owner.RunTranslationAsync(id, null));

        public void AddTerm(string context) => _ = owner.Attempt(() => owner.AddTermDialogAsync("", context));
    }

    private sealed class GlossaryMatch
    {
        public required string preferred;
        public required List<string> linked;

        /// <summary>
        /// Both checks cast Tag to string, so a non-string Tag throws.
        /// </summary>
        public bool IsPreferred(ComboBoxItem item) => (string)item.Tag == preferred;
        public bool IsLinked(ComboBoxItem item) => linked.Contains((string)item.Tag);
    }

    private sealed class TermSuggestionDialog
    {
        public required MainWindow owner;
        public required string documentId;
        public required string serviceId;
        public required string preferredGlossary;
        /// <summary>
        /// Shared by the suggestion request and ReportProgress, so a cancel stops both the request
        /// and further status updates.
        /// </summary>
        public required CancellationTokenSource cancellation;
        public required TextBlock busyText;
        public required StackPanel rows;
        /// <summary>
        /// One tuple per suggestion row: its checkbox, the source term and the editable target box.
        /// </summary>
        public required List<(CheckBox, string, TextBox)> entries;
        public required StackPanel busy;
        public required ScrollViewer list;
        public required ContentDialog dialog;
        public required TextBlock error;
        public required ComboBox picker;
        /// <summary>
        /// Glossary id returned by the backend after a successful add; it stays null if nothing was
        /// added.
        /// </summary>
        public string? addedTo;

        public async void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs e)
        {
            try
            {
                // Runs when the dialog opens and builds one four-column row per suggestion:
                // checkbox, source, editable target and count.
                var suggestions = await owner.backend.SuggestTermsAsync(documentId, serviceId, preferredGlossary, ReportProgress, cancellation.Token);
                // Non-object entries in the suggestion array are skipped.
                foreach (var term in suggestions.OfType<JsonObject>())
                {
                    var row = new Grid { ColumnSpacing = 10 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
                    var check = new CheckBox { IsChecked = true, MinWidth = 0 };
                    var source = new TextBlock { Text = Text(term, "source"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                    var target = new TextBox { Text = Text(term, "target"), PlaceholderText = "保留原文" };
                    // A missing count is shown as 0.
                    var count = new TextBlock { Text = $"{term["count"]?.GetValue<int>() ?? 0} 次", Opacity = 0.6, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(source, 1);
                    Grid.SetColumn(target, 2);
                    Grid.SetColumn(count, 3);
                    row.Children.Add(check);
                    row.Children.Add(source);
                    row.Children.Add(target);
                    row.Children.Add(count);
                    rows.Children.Add(row);
                    entries.Add((check, Text(term, "source"), target));
                }
                busy.Visibility = Visibility.Collapsed;
                list.Visibility = Visibility.Visible;
                // With no entries, the busy panel is reused as a message: its first child is
                // hidden and its text is replaced.
                if (entries.Count == 0)
                {
                    list.Visibility = Visibility.Collapsed;
                    busy.Visibility = Visibility.Visible;
                    busy.Children[0].Visibility = Visibility.Collapsed;
                    busyText.Text = "没有找到新的候选术语。";
                }
                // The add button stays disabled unless at least one row exists.
                dialog.IsPrimaryButtonEnabled = entries.Count > 0;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                (Application.Current as App)?.RecordUiException(ex);
                // Cancellation is swallowed silently. Other errors are recorded, the busy panel is
                // hidden and the message is shown in the dialog.
                busy.Visibility = Visibility.Collapsed;
                error.Text = ex.Message;
            }
        }

        public Task ReportProgress(JsonObject evt) => owner.DispatchJobProgressAsync(() =>
        {
            // Updates arriving after cancellation are dropped, and an empty message keeps the
            // previous text.
            if (cancellation.IsCancellationRequested) return;
            var message = Text(evt, "message");
            if (!string.IsNullOrEmpty(message)) busyText.Text = message;
        });

        public async void OnAdd(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The deferral keeps the dialog open during the await. It is completed in finally on
            // every path, including the early return.
            var deferral = args.GetDeferral();
            try
            {
                // Targets are trimmed, and an empty target is still sent.
                var terms = new JsonArray(entries
                    .Where(e => e.Item1.IsChecked == true)
                    .Select(e => new JsonObject { ["source"] = e.Item2, ["target"] = e.Item3.Text.Trim() })
                    .ToArray());
                if (terms.Count == 0)
                {
                    error.Text = "请至少勾选一个术语。";
                    // Setting Cancel keeps the dialog open so the user can fix the selection.
                    args.Cancel = true;
                    return;
                }
                // The glossary comes from the picker's current choice.
                var result = await owner.backend.CallAsync("glossary_add_terms", new JsonObject { ["document_id"] = documentId, ["glossary_id"] = PickedGlossary(picker), ["terms"] = terms }, default);
                addedTo = Text(result, "glossary_id");
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                // Any failure is shown inline and keeps the dialog open.
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private sealed partial class DocumentPicker
    {
        public required TextBox query;
        public int generation;
        public required TextBlock note;
        public required ListView results;
        public required MainWindow owner;
        public JsonObject? target;
        public required ContentDialog dialog;

        public async void OnQueryKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == global::Windows.System.VirtualKey.Enter)
            {
                // Marking the key as handled stops further Enter processing before the search
                // runs.
                e.Handled = true;
                await SearchAsync();
            }
        }

        public async void OnSearchClick(object sender, RoutedEventArgs e) => await SearchAsync();

        public void OnResultClick(object sender, ItemClickEventArgs e)
        {
            // ClickedItem may be the ListViewItem itself or its content; in the second case the
            // item is found by reference comparison with Content.
            var item = e.ClickedItem as ListViewItem ?? results.Items.OfType<ListViewItem>().FirstOrDefault(i => i.Content == e.ClickedItem);
            // Only items tagged with a JsonObject become the target and close the dialog; other
            // clicks are ignored.
            if (item?.Tag is JsonObject picked)
            {
                target = picked;
                dialog.Hide();
            }
        }

        /// <summary>
        /// Compares the document's "id" with the target's "document_id" field, not its "id".
        /// </summary>
        public bool IsTarget(JsonObject document) => Text(document, "id") == Text(target, "document_id");
    }
}
