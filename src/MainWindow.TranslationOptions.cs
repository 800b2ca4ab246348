/*
 * Nested helper classes of the main window drive three dialogs. DocumentPicker runs a library
 * search through the owner's backend and turns each hit into a list item with the match in bold.
 * TranslationOptions keeps the translation dialog's controls consistent: page-range mode,
 * appending to an existing reading draft, and glossaries filtered by language pair. It checks
 * input before the dialog closes and packs the result into a TranslationChoice.
 * UpdateWindow.Render maps the latest update snapshot onto the update dialog's texts, progress bar
 * and buttons. ItemClickMatch and TagMatch each hold one value so that a method can serve as a
 * search predicate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    private sealed partial class DocumentPicker
    {
        internal async System.Threading.Tasks.Task SearchAsync()
        {
            var text = query.Text.Trim();
            if (text.Length < 2) return;
            // Each search takes a new generation number. A reply that arrives after a newer search
            // has started fails the check below and is dropped, so only the latest query fills the
            // list.
            var current = ++generation;
            note.Text = "正在搜索…";
            results.Items.Clear();
            try
            {
                var reply = await owner.backend.CallAsync("library_search", new JsonObject { ["query"] = text });
                if (current != generation) return;
                // A missing or null "hits" array gives an empty list, and entries that are not
                // JSON objects are skipped.
                var hits = (reply?["hits"]?.AsArray().OfType<JsonObject>() ?? []).ToList();
                foreach (var hit in hits)
                {
                    var panel = new StackPanel { Spacing = 3, Padding = new Thickness(0, 6, 0, 6) };
                    panel.Children.Add(new TextBlock { Text = $"{Path.GetFileNameWithoutExtension(Text(hit, "document_name"))} · 第 {hit["page"]?.GetValue<int>()} 页 · {(Flag(hit, "in_translation") ? "译文" : "原文")}", FontSize = 12, FontWeight = FontWeights.SemiBold });
                    // The clamps keep the slices on the next line in bounds. For a 20-character
                    // snippet, match_start 25 becomes 20 with length 0. Start 5 with match_length
                    // 30 keeps length 15.
                    var value = Text(hit, "snippet"); var start = Math.Clamp(hit["match_start"]?.GetValue<int>() ?? 0, 0, value.Length); var length = Math.Clamp(hit["match_length"]?.GetValue<int>() ?? 0, 0, value.Length - start);
                    // The snippet is split into three runs: text before the match, the match in
                    // bold, and text after it.
                    var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph(); paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value[..start] }); paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value.Substring(start, length), FontWeight = FontWeights.Bold }); paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = value[(start + length)..] });
                    // Hit testing is off so clicks fall through to the ListViewItem, whose Tag
                    // keeps the raw hit for the click handler.
                    var body = new RichTextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxLines = 3, IsTextSelectionEnabled = false, IsHitTestVisible = false };
                    body.Blocks.Add(paragraph);
                    panel.Children.Add(body);
                    results.Items.Add(new ListViewItem { Content = panel, Tag = hit });
                }
                // The "limited" branch is reached only with at least one hit, which can only come
                // from a non-null reply.
                note.Text = hits.Count == 0 ? $"没有找到“{text}”。" : Flag(reply!, "limited") ? $"只显示前 {hits.Count} 处，请换更具体的词。" : $"共 {hits.Count} 处，点击打开。";
            }
            catch (Exception error) { note.Text = error.Message; }
        }
    }

    private sealed class ItemClickMatch
    {
        /// <summary>
        /// Holds the click arguments so IsClicked can be passed as a predicate. It compares Content
        /// and ClickedItem as object references.
        /// </summary>
        public ItemClickEventArgs e;

        internal bool IsClicked(ListViewItem item) => item.Content == e.ClickedItem;
    }

    private sealed partial class TranslationOptions
    {
        public Grid pageRow;
        public ComboBox range;
        /// <summary>
        /// The user's own table choice, kept so it can be restored after append mode forces the
        /// draft's value.
        /// </summary>
        public bool chosenTables;
        public CheckBox tables;
        public MainWindow owner;
        public StackPanel appendRow;
        public CheckBox append;
        public ComboBox source;
        public ComboBox target;
        /// <summary>
        /// Table setting of the existing reading draft, applied while appending.
        /// </summary>
        public bool draftTables;
        public List<JsonObject> all;
        /// <summary>
        /// Ids of the ticked glossaries, changed in place by the checkboxes and pruning.
        /// </summary>
        public List<string> chosenIds;
        public StackPanel glossaryList;
        public TextBlock glossaryNote;
        public DropDownButton glossaryButton;
        public JsonNode services;
        public TextBlock error;
        public TextBox pages;
        /// <summary>
        /// Pages already present in the reading draft, used to reject appends that add nothing new.
        /// </summary>
        public HashSet<int> draftPages;
        public bool managing;
        public ContentDialog dialog;

        internal void UpdatePageRow(object sender, SelectionChangedEventArgs e)
        {
            // Range index 1 is page-range mode, the only mode that shows the page box and
            // validates it.
            pageRow.Visibility = range.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void RememberTables(object sender, RoutedEventArgs e)
        {
            chosenTables = tables.IsChecked == true;
        }

        internal void UpdateAppend()
        {
            // Appending is offered only when the owner has a reading draft and a page range is
            // chosen.
            var canAppend = owner.HasReading && range.SelectedIndex == 1;
            appendRow.Visibility = canAppend ? Visibility.Visible : Visibility.Collapsed;
            var appending = canAppend && append.IsChecked == true;
            // While appending, languages and the table option are locked to the draft's own
            // settings. Leaving append mode brings back the user's remembered table choice.
            source.IsEnabled = target.IsEnabled = !appending;
            tables.IsEnabled = !appending;
            tables.IsChecked = appending ? draftTables : chosenTables;
            if (appending)
            {
                // If no item carries the draft's language code, the current selection stays.
                source.SelectedItem = source.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == Text(owner.selected, "reading_source_language")) ?? source.SelectedItem;
                target.SelectedItem = target.Items.OfType<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == Text(owner.selected, "reading_target_language")) ?? target.SelectedItem;
            }
        }

        internal void RangeChanged(object sender, SelectionChangedEventArgs e) => UpdateAppend();

        internal void AppendClicked(object sender, RoutedEventArgs e) => UpdateAppend();

        internal bool MatchesLanguages(JsonObject glossary)
        {
            // An empty language on the glossary counts as a wildcard. Both sides must match for
            // the glossary to be listed.
            var sourceLanguage = Text(glossary, "source_language");
            if (string.IsNullOrEmpty(sourceLanguage) || sourceLanguage == LanguageCode(source))
            {
                var targetLanguage = Text(glossary, "target_language");
                return string.IsNullOrEmpty(targetLanguage) || targetLanguage == LanguageCode(target);
            }
            return false;
        }

        internal void RenderGlossaries()
        {
            var fitting = all.Where(MatchesLanguages).ToList();
            // Selections that no longer fit the language pair are dropped, so hidden glossaries
            // are never submitted.
            chosenIds.RemoveAll(id => !fitting.Any(g => Text(g, "id") == id));
            glossaryList.Children.Clear();
            // User glossaries are listed before built-in ones. A group with no members gets no
            // heading.
            foreach (var (title, builtin) in new (string Title, bool Builtin)[] { ("我的术语表", false), ("内置", true) })
            {
                var group = fitting.Where(g => Flag(g, "builtin") == builtin).ToList();
                if (group.Count == 0) continue;
                glossaryList.Children.Add(new TextBlock { Text = title, FontSize = 11, Opacity = .6, Margin = new Thickness(4, 6, 0, 2) });
                foreach (var glossary in group)
                {
                    var id = Text(glossary, "id");
                    var box = new CheckBox { Content = $"{Text(glossary, "name")}（{(glossary["entries"]?.GetValue<int>() ?? 0)} 条）", IsChecked = chosenIds.Contains(id), FontSize = 13 };
                    box.Click += (_, _) =>
                    {
                        // Removing before the conditional add keeps each id in the list at most
                        // once.
                        chosenIds.Remove(id);
                        if (box.IsChecked == true) chosenIds.Add(id);
                        UpdateGlossaryButton();
                    };
                    glossaryList.Children.Add(box);
                }
            }
            var hidden = all.Count - fitting.Count;
            glossaryNote.Text = "可选多个，同一术语以“我的术语表”为准。" + (hidden > 0 ? $"{hidden} 个术语表的语言对不适用于当前语言，已隐藏。" : "");
            UpdateGlossaryButton();
        }

        internal void UpdateGlossaryButton()
        {
            // Names that come back empty are skipped. With three names the button reads the first
            // name plus the count 3.
            var names = chosenIds.Select(id => Text(all.FirstOrDefault(g => Text(g, "id") == id), "name")).Where(name => name != "").ToList();
            glossaryButton.Content = names.Count == 0 ? "不使用术语表" : names.Count == 1 ? names[0] : $"{names[0]} 等 {names.Count} 个";
        }

        internal void SourceChanged(object sender, SelectionChangedEventArgs e) => RenderGlossaries();

        internal void TargetChanged(object sender, SelectionChangedEventArgs e) => RenderGlossaries();

        internal bool IsActiveService(JsonNode service) => Text(service, "id") == Text(services, "active_id");

        internal void ValidatePrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            error.Text = "";
            // Errors are written in order, so a page-range error below replaces this language
            // message.
            if ((string)((ComboBoxItem)source.SelectedItem).Tag == (string)((ComboBoxItem)target.SelectedItem).Tag) error.Text = "源语言和目标语言需要不同。";
            if (range.SelectedIndex == 1)
            {
                // Pages are comma-separated parts, each a number or a range. "5" gives one bound,
                // so first and last are both 5. "3-1" fails because last < first, and "1-2-3"
                // fails on the bound count. An empty box yields one empty part, which fails to
                // parse.
                foreach (var part in pages.Text.Split(','))
                {
                    var bounds = part.Trim().Split('-');
                    if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0], out var first) || !int.TryParse(bounds[^1], out var last) || first < 1 || last < first || last > owner.page.Maximum)
                    {
                        error.Text = $"请输入 1 至 {(int)owner.page.Maximum} 之间的页码，例如 1-3, 5。";
                        break;
                    }
                }
            }
            var appending = owner.HasReading && range.SelectedIndex == 1 && append.IsChecked == true;
            // Runs only when validation found nothing, so the int.Parse calls below see checked
            // input.
            if (error.Text == "" && appending)
            {
                var requested = pages.Text.Split(',').SelectMany(part =>
                {
                    var bounds = part.Trim().Split('-');
                    var first = int.Parse(bounds[0]);
                    return Enumerable.Range(first, int.Parse(bounds[^1]) - first + 1);
                });
                // The request is rejected only when every requested page is already in the draft.
                // One new page is enough to pass.
                if (!requested.Any(n => !draftPages.Contains(n))) error.Text = "这些页已在阅读稿中，请选择尚未翻译的页。";
            }
            // Cancelling the click keeps the dialog open so the user can correct the message
            // shown.
            args.Cancel = error.Text != "";
        }

        /// <summary>
        /// Pages are sent only in range mode, and the glossary ids are copied into a new list.
        /// </summary>
        internal TranslationChoice Choice() => new TranslationChoice(LanguageCode(source), LanguageCode(target), range.SelectedIndex == 1 ? pages.Text.Trim() : null, chosenIds.ToList(), owner.HasReading && range.SelectedIndex == 1 && append.IsChecked == true, tables.IsChecked == true);

        internal void ManageGlossaries(object sender, RoutedEventArgs e)
        {
            // Records that the dialog was hidden for glossary management rather than closed by a
            // button.
            managing = true;
            dialog.Hide();
        }
    }

    private sealed class TagMatch
    {
        public string initial;

        /// <summary>
        /// Compares the item's Tag, cast to string, with the stored initial value, for use as a
        /// predicate.
        /// </summary>
        internal bool Matches(ComboBoxItem x) => (string)x.Tag == initial;
    }

    private sealed partial class UpdateWindow
    {
        public MainWindow owner;
        public string state;
        public CancellationTokenSource polling;
        public JsonNode snapshot;
        public TextBlock heading;
        public bool cancelPending;
        public TextBlock details;
        public string commandError;
        public ProgressBar bar;
        public ContentDialog dialog;
        public bool requestPending;
        public HyperlinkButton notes;
        public System.Threading.Tasks.Task pollTask;
        public bool installRequested;

        internal bool IsBusy() => state is "checking" or "downloading";

        internal void Render()
        {
            // Nothing is written once the window is closed or polling has been cancelled.
            if (owner.windowClosed || polling.IsCancellationRequested) return;
            state = Text(snapshot, "state");
            // An empty or missing state is shown as "checking".
            if (state.Length == 0) state = "checking";
            var received = snapshot?["received"]?.GetValue<long>() ?? 0;
            var total = snapshot?["total"]?.GetValue<long>() ?? 0;
            var version = Text(snapshot?["update"], "version");
            var build = snapshot?["update"]?["build"]?.GetValue<int>() ?? 0;
            // 1048576 bytes is one MiB. For example, received 5242880 of total 10485760 reads "5.0
            // / 10.0 MB". Without a total, only the received amount is shown.
            var progress = total > 0 ? $"{received / 1048576.0:N1} / {total / 1048576.0:N1} MB" : $"{received / 1048576.0:N1} MB";
            heading.Text = state switch
            {
                "checking" => "正在检查更新…",
                "available" => $"发现新版本 {version}（{build}）",
                "downloading" => cancelPending ? "正在取消下载…" : "正在下载更新…",
                "ready" => $"{version}（{build}）已下载",
                "current" => "当前已是最新版本",
                "cancelled" => "已取消",
                "unsupported" => "需要更新 Windows",
                "error" => "暂时无法获取更新",
                _ => "检查 PageBridge 更新",
            };
            // A stored command error replaces the state text, but only while no check or download
            // is running.
            details.Text = !IsBusy() && commandError != null ? commandError : state switch
            {
                "checking" => cancelPending ? "正在取消检查，请稍候。" : "从官方发布页获取更新信息。",
                "available" => $"安装包大小 {(snapshot?["update"]?["bytes"]?.GetValue<long>() ?? 0) / 1048576.0:N1} MB。点击下载后开始传输。",
                "downloading" => progress,
                "current" => $"当前版本 {AppVersion.Display}（{AppVersion.BuildNumber}）。",
                "ready" => owner.UpdateInstallBusy ? "请先结束翻译、助手回答或其他正在处理的操作，再安装更新。" : "安装前将再次校验文件。确认后退出 PageBridge，并打开安装向导；文档与设置会保留。",
                "cancelled" => "当前应用未作更改，可重新检查。",
                "unsupported" => $"此版本需要 Windows build {snapshot?["update"]?["minWindowsBuild"]} 或更高版本。请先更新系统。",
                "error" => Text(snapshot, "error") is { Length: > 0 } message ? message : "请检查网络后重试。",
                _ => "检查是否有适用于 Windows 的新版本。",
            };
            bar.Visibility = IsBusy() ? Visibility.Visible : Visibility.Collapsed;
            // The bar is indeterminate while checking or while the download size is unknown.
            // Otherwise it shows a percentage: 5242880 of 10485760 gives 50.
            bar.IsIndeterminate = state == "checking" || !(total > 0);
            if (total > 0) bar.Value = Math.Clamp(received * 100d / total, 0d, 100d);
            dialog.PrimaryButtonText = state switch
            {
                "available" => "下载更新",
                "ready" => "安装并退出…",
                "checking" or "downloading" => "",
                _ => "重新检查",
            };
            // Primary is disabled while a request is pending, while busy, or in "ready" while the
            // owner reports other work that blocks installing.
            dialog.IsPrimaryButtonEnabled = !requestPending && !IsBusy() && (state != "ready" || !owner.UpdateInstallBusy);
            // The secondary button exists only while busy, labelled for cancelling either the
            // download or the check.
            dialog.SecondaryButtonText = IsBusy() ? state == "downloading" ? "取消下载" : "取消检查" : "";
            dialog.IsSecondaryButtonEnabled = IsBusy() && !requestPending && !cancelPending;
            // The notes link stays hidden unless the URL is absolute https, on the exact host, and
            // under the fixed releases path prefix compared ordinally.
            notes.Visibility = Visibility.Collapsed;
            if (Uri.TryCreate(Text(snapshot?["update"], "releaseNotesURL"), UriKind.Absolute, out var releaseNotes) && releaseNotes.Scheme == "https" && releaseNotes.Host == "github.com" && releaseNotes.AbsolutePath.StartsWith("/velvoro/PageBridge/releases/", StringComparison.Ordinal))
            {
                notes.NavigateUri = releaseNotes;
                notes.Visibility = Visibility.Visible;
            }
        }
    }
}
