/*
 * Handles three window tasks: toggling a bookmark on the current page through the backend, running
 * the translation options dialog inside the nested TranslationOptions class, and building a picker
 * of translation service profiles. The bookmark toggle finds a matching bookmark, then saves or
 * deletes it with backend.CallAsync, and ignores the reply if the selection changed while waiting.
 * The translation dialog loads glossaries from the backend, shows the dialog, and then does one of
 * three things. It reopens itself after the glossary manager, returns null on cancel, or runs up
 * to two confirmation dialogs before returning the choice.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace PageBridge.Windows;

public sealed partial class MainWindow : Window
{
    async Task ToggleBookmarkAsync()
    {
        if (selected is null) return;
        var id = Text(selected, "id");
        // page.Value counts from 1 and annotations count from 0, with a floor of 0: page 3 gives
        // 2, and page 0 or 1 gives 0.
        var number = Math.Max(0, (int)page.Value - 1);
        // The generation is captured before the await so that a selection change during the
        // backend call can be detected afterwards.
        var generation = selectionGeneration;
        // Only a plain page bookmark matches, meaning one with no regions and without the cloud
        // tag. Region or cloud-tagged bookmarks are never deleted here, and a new bookmark is
        // added beside them.
        var existing = savedAnnotations.FirstOrDefault(a =>
            a["kind"]?.AsValue().GetValue<string>() == "bookmark" &&
            a["page"]?.GetValue<int>() == number &&
            (a["regions"]?.AsArray().Count ?? 0) == 0 &&
            !(a["tags"]?.AsArray().Any(t => t?.GetValue<string>() == CloudTagManager.Tag) ?? false));
        var request = new JsonObject { ["document_id"] = id, ["source_sha256"] = annotationHash };
        // If a bookmark exists, only its id is sent so it can be deleted. Otherwise a new empty
        // bookmark for this page is sent.
        if (existing is not null) request["annotation_id"] = Text(existing, "id");
        else request["annotation"] = new JsonObject
        {
            ["kind"] = "bookmark", ["page"] = number, ["regions"] = new JsonArray(), ["note"] = "", ["selected_text"] = ""
        };
        // The ids are recorded before saving so the new annotation can be picked out of the
        // response as the last one whose id was not already present.
        var before = savedAnnotations.Select(a => Text(a, "id")).ToHashSet();
        var response = await backend.CallAsync(existing is null ? "save_annotation" : "delete_annotation", request);
        // If another document or selection became current while waiting, the reply is not applied
        // to the local state or the panel.
        if (generation != selectionGeneration || id != Text(selected, "id")) return;
        // The step receives the removed bookmark when deleting, or the added one when saving. The
        // added one is null if no new id appears in the response.
        RecordAnnotationStep(id, response, existing, existing is null
            ? response?["annotations"]?.AsArray().LastOrDefault(a => !before.Contains(Text(a, "id")))
            : null);
        // The local annotation list is replaced by the response, and a missing array becomes
        // empty.
        AcceptAnnotations(Text(response, "source_sha256"), response?["annotations"]?.AsArray() ?? new JsonArray());
        await annotationsPanel.RefreshAsync();
        status.Text = existing is null ? "已添加当前页书签" : "已移除当前页书签";
    }

    /// <summary>
    /// Each call builds a fresh TranslationOptions, so a reopened dialog starts from new controls
    /// seeded only by initial.
    /// </summary>
    Task<TranslationChoice?> TranslationDialogAsync(string name, JsonNode? services, TranslationChoice? initial = null)
        => new TranslationOptions { owner = this, services = services! }.TranslationOptionsAsync(services, name, initial);

    // The dialog's state and logic live in TranslationOptions (its other members are in MainWindow.TranslationOptions.cs).
    private sealed partial class TranslationOptions
    {
    internal async Task<TranslationChoice?> TranslationOptionsAsync(
        JsonNode? services, string name, TranslationChoice? initial)
    {
        // The values in initial take precedence over the languages stored on the selected
        // document.
        source = LanguageCombo(initial?.Source ?? Text(owner.selected, "source_language"));
        target = LanguageCombo(initial?.Target ?? Text(owner.selected, "target_language"));
        range = new ComboBox { Width = 175, HorizontalAlignment = HorizontalAlignment.Right };
        range.Items.Add("全部页面"); range.Items.Add("指定页面");
        // Index 1 is the page-range option. It is preselected only when initial carries a Pages
        // string.
        range.SelectedIndex = initial?.Pages is null ? 0 : 1;
        pages = new TextBox { PlaceholderText = "例如 1-5, 8, 12-16", Width = 235, Text = initial?.Pages ?? "" };
        var content = new StackPanel
        {
            Width = 440, Spacing = 18,
            Children =
            {
                new TextBlock { Text = name, FontSize = 13, Opacity = .65, TextTrimming = TextTrimming.CharacterEllipsis },
                Labeled("源语言", source), Labeled("目标语言", target),
                Labeled("翻译范围", range)
            }
        };
        // The page row is shown only for index 1, and the handler below keeps it in sync with
        // later changes.
        pageRow = Labeled("页码", pages); pageRow.Visibility = range.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        content.Children.Add(pageRow); range.SelectionChanged += (_, _) =>
            pageRow.Visibility = range.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        // These are the page numbers already translated. Null entries count as 0, and the set size
        // appears in the append checkbox label.
        draftPages = owner.selected?["reading_pages"]?.AsArray().Select(n => n?.GetValue<int>() ?? 0).ToHashSet() ?? new HashSet<int>();
        append = new CheckBox
        {
            Content = $"追加到现有阅读稿（保留已译的 {draftPages.Count} 页）",
            IsChecked = initial?.Append ?? true, FontSize = 13
        };
        appendRow = new StackPanel { Children = { append } };
        // A document without the flag is treated as having translated tables.
        draftTables = owner.selected?["reading_translate_tables"]?.GetValue<bool>() ?? true;
        chosenTables = initial?.TranslateTables ?? true;
        tables = new CheckBox { Content = "自动翻译表格", IsChecked = chosenTables, FontSize = 13 };
        // tablesTicked stays false unless the box is clicked. After each click it takes
        // chosenTables as RememberTables leaves it, because that handler is subscribed first. It
        // later decides whether the table confirmation is shown.
        var tablesTicked = false;
        tables.Click += RememberTables;
        tables.Click += (_, _) => tablesTicked = chosenTables;
        content.Children.Add(appendRow); content.Children.Add(tables);
        range.SelectionChanged += RangeChanged;
        append.Click += AppendClicked;

        // Glossaries are fetched before the dialog is built, so the dialog appears only after this
        // backend call returns.
        var glossaries = await owner.backend.CallAsync("glossaries");
        all = glossaries?["glossaries"]?.AsArray().OfType<JsonObject>().ToList()
            ?? new List<JsonObject>();
        // The glossary ids come from initial first, then from the document's glossary_ids when
        // that is a JsonArray, then from the backend's last_used list, and otherwise the list is
        // empty. Null entries become empty strings.
        chosenIds = (initial?.GlossaryIds?.ToList()
            ?? ((owner.selected?["glossary_ids"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "")
                ?? (glossaries?["last_used"]?.AsArray().Select(n => n?.GetValue<string>() ?? "")
                ?? Enumerable.Empty<string>()))).ToList();
        glossaryButton = new DropDownButton { Width = 235, HorizontalContentAlignment = HorizontalAlignment.Left };
        glossaryList = new StackPanel { Spacing = 2, Padding = new Thickness(4) };
        glossaryButton.Flyout = new Microsoft.UI.Xaml.Controls.Flyout
        {
            Content = new ScrollViewer { Content = glossaryList, MaxHeight = 360, Width = 300 }
        };
        glossaryNote = new TextBlock { FontSize = 11, Opacity = .65, TextWrapping = TextWrapping.Wrap };
        // The glossary list is redrawn whenever either language changes, and it is also drawn once
        // now.
        source.SelectionChanged += (_, _) => RenderGlossaries();
        target.SelectionChanged += (_, _) => RenderGlossaries();
        RenderGlossaries();
        UpdateAppend();
        var manage = new HyperlinkButton { Content = "管理…", Padding = new Thickness(6, 2, 6, 2) };
        content.Children.Add(Labeled("术语表", Row(glossaryButton, manage)));
        content.Children.Add(glossaryNote);
        // The first profile that IsActiveService accepts is shown. If there is none, the name and
        // model are read from null.
        var profile = services?["profiles"]?.AsArray().FirstOrDefault(p => IsActiveService(p!));
        var panel = new StackPanel
        {
            Spacing = 9,
            Children =
            {
                Row(ReaderIcons.Make("globe", 16), new TextBlock { Text = "翻译服务", FontWeight = FontWeights.SemiBold, FontSize = 13 }),
                new TextBlock { Text = Text(profile, "name"), FontSize = 13 },
                new TextBlock { Text = Text(profile, "model"), FontSize = 11, Opacity = .65, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = "PDF 在本机处理。使用在线 API 时，待翻译文本会发送至所选服务；本机服务需在本机运行。", FontSize = 11, Opacity = .65, TextWrapping = TextWrapping.Wrap }
            }
        };
        content.Children.Add(new Border { Child = panel, Padding = new Thickness(14), CornerRadius = new CornerRadius(10),
            Background = owner.Dark ? Brush(45, 45, 45) : Brush(238, 238, 238) });
        error = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed) };
        content.Children.Add(error);
        content.Children.Add(new TextBlock { Text = "阅读稿保留原 PDF，表格和公式可回看原文。首次使用会下载本地识别组件，请预留约 4 GB 磁盘空间；未译段落可单独重试，完成后可导出译文 PDF 或双语 PDF。", FontSize = 11, Opacity = .65, TextWrapping = TextWrapping.Wrap });
        dialog = new ContentDialog
        {
            XamlRoot = owner.root.XamlRoot, Title = "翻译 PDF", Content = content,
            PrimaryButtonText = "开始翻译", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary
        };
        dialog.Resources["ContentDialogMaxWidth"] = 520d;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // ValidRanges returning null marks the page text as invalid. Cancelling the click
            // keeps the dialog open with the error shown, and ValidatePrimary gets a say only on
            // valid input.
            bool invalid = range.SelectedIndex == 1 && ReaderController.ValidRanges(pages.Text.Trim()) == null;
            error.Text = invalid ? "页码必须使用 1-5, 8, 12-16 这样的递增且不重叠范围。" : "";
            args.Cancel = invalid;
            if (!invalid) ValidatePrimary(dialog, args);
        };
        // The manage link sets this flag and hides the dialog, which lets ShowDialogAsync return
        // without the primary result.
        managing = false;
        manage.Click += (_, _) =>
        {
            managing = true;
            dialog.Hide();
        };
        var result = await owner.ShowDialogAsync(dialog);
        // The current settings are saved, the glossary manager opens on the first chosen glossary,
        // and then the options dialog reopens with those settings. This reloads glossaries edited
        // in the manager.
        if (managing)
        {
            var stored = Choice();
            await owner.GlossaryManagerAsync(stored.GlossaryIds?.FirstOrDefault());
            return await owner.TranslationDialogAsync(name, services, stored);
        }
        if (result != ContentDialogResult.Primary) return null;
        // WinUI shows one ContentDialog at a time: the confirmations follow once the options dialog has closed.
        var choice = Choice();
        // Confirmation is needed only when a reading exists, specific pages are chosen, and append
        // is off. Declining does not cancel: the options dialog reopens with append switched on.
        if (owner.HasReading && range.SelectedIndex == 1 && !choice.Append)
        {
            var replace = new ContentDialog
            {
                XamlRoot = owner.root.XamlRoot, Title = "替换已译页面？",
                Content = new TextBlock
                {
                    Text = "全新译文会替换选中页面已保存的阅读译文。原始 PDF 保持不变。",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "替换", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary
            };
            if (await owner.ShowDialogAsync(replace) != ContentDialogResult.Primary)
                return await owner.TranslationDialogAsync(name, services, choice with { Append = true });
        }
        // Tables are confirmed only if the user clicked them on and the run does not append.
        // Declining still starts the translation, with tables turned off.
        if (tablesTicked && !choice.Append)
        {
            var confirm = new ContentDialog
            {
                XamlRoot = owner.root.XamlRoot, Title = "自动翻译表格？",
                Content = new TextBlock
                {
                    Text = "表格会发送给所配置的翻译服务。这可能增加 API 费用并超出供应商速率限制。",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "开始翻译", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary
            };
            if (await owner.ShowDialogAsync(confirm) != ContentDialogResult.Primary) choice = choice with { TranslateTables = false };
        }
        return choice;
    }
    }

    /// <summary>
    /// This returns null when the backend lists no profiles, so callers must handle a missing
    /// selector.
    /// </summary>
    async Task<ComboBox?> ServiceSelectorAsync(string? preferred)
    {
        var services = await backend.CallAsync("services");
        var profiles = services?["profiles"]?.AsArray().OfType<JsonObject>().ToList() ?? new();
        if (profiles.Count == 0) return null;
        var combo = new ComboBox { Width = 385 };
        foreach (var profile in profiles)
        {
            combo.Items.Add($"{Text(profile, "name")}（{Text(profile, "model")}）");
            // The first item is always selected at first. Any later profile whose label contains
            // preferred, or whose translation_service_id equals it, overrides that choice, so the
            // last match wins. For example, with profiles A and B and preferred equal to B's id,
            // index 0 is selected first and then index 1.
            if ((!string.IsNullOrEmpty(preferred) && ((combo.Items[^1] as string)?.Contains(preferred, StringComparison.Ordinal) ?? false))
                || Equals(Text(profile, "translation_service_id"), preferred) || combo.Items.Count == 1)
                combo.SelectedIndex = combo.Items.Count - 1;
        }
        return combo;
    }
}
