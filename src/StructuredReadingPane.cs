/*
 * Builds a translated reading view on top of a continuous PDF page pane. For each page it builds
 * an overlay canvas from page metadata fetched from the backend with "reading_page". Translated
 * text is fitted into block bounding boxes, tables, formulas, figures and code show clipped
 * original-page regions, and a background or decorations image may sit behind them. Fetched
 * metadata is cached per page, and a generation counter that Clear increments lets awaited work
 * and button handlers from an earlier binding drop their results. BindAsync supplies the
 * documentId used by the backend call. Each block becomes a transparent button whose flyout raises
 * locate, add-term and retry events for the host to handle.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Storage;
using System.Linq;
using System.Text.Json.Nodes;
using Color = Windows.UI.Color;

namespace PageBridge.Windows;

/// <summary>
/// Wraps a ContinuousPdfPane and forwards its navigation while adding per-page translated overlays
/// and page notices.
/// </summary>
sealed class StructuredReadingPane {
    readonly BackendClient backend;
    readonly ContinuousPdfPane pages;
    /// <summary>
    /// Cached reading_page results, keyed by the page number the pane passes to the overlay
    /// callback; CurrentPageNotice reaches the same key as CurrentPage minus one.
    /// </summary>
    readonly Dictionary<int, JsonNode> metadata = new();
    /// <summary>
    /// Holds "id/revision" of the bound document; an empty string means nothing is bound, so the
    /// next BindAsync always rebinds.
    /// </summary>
    string identity = "";
    string documentId = "";
    /// <summary>
    /// Incremented by Clear; callers capture it and compare after each await or on click, so work
    /// started for a previous document returns null or does nothing.
    /// </summary>
    int generation;

    internal Grid View { get; } = new();
    internal ContinuousPdfPane.Anchor Position => pages.Position;
    internal int CurrentPage => pages.CurrentPage;
    internal event Action? PositionChanged;
    internal event Action? PageMetadataChanged;
    internal event Action? Activated;
    internal event Action<string>? PreviewError;
    internal event Action<int, JsonArray?>? LocateRequested;
    internal event Func<string, Task>? RetryRequested;
    internal event Action<string>? AddTermRequested;

    /// <summary>
    /// Selection is turned off on the underlying pane because each block is covered by a button
    /// that opens its own details flyout.
    /// </summary>
    internal StructuredReadingPane(BackendClient backend) {
        this.backend = backend;
        pages = new ContinuousPdfPane(backend, allowSelection: false);
        View.Children.Add(pages.Scroll);
        AutomationProperties.SetName(pages.Scroll, "保持原页版式的译文");
        AutomationProperties.SetAutomationId(pages.Scroll, "StructuredReading");
        // Assigning the property rather than adding a handler makes this class the only source of
        // page overlays.
        pages.PageOverlayRequested = BuildOverlayAsync;
        pages.PositionChanged += _ => PositionChanged?.Invoke();
        pages.Activated += _ => Activated?.Invoke();
        pages.PreviewError += message => PreviewError?.Invoke(message);
    }


    /// <summary>
    /// The generation is bumped first so an overlay build still awaiting the backend sees the
    /// mismatch and discards its result instead of writing into the emptied cache.
    /// </summary>
    internal void Clear() {
        generation++;
        identity = documentId = "";
        metadata.Clear();
        pages.Clear();
        // Listeners re-read CurrentPageNotice, which now returns null because the cache is empty.
        PageMetadataChanged?.Invoke();
    }
    internal void SetZoom(double value) => pages.SetZoom(value);
    internal void SetActive(bool value) => pages.SetActive(value);
    internal void MoveTo(ContinuousPdfPane.Anchor anchor) => pages.MoveTo(anchor);
    internal void Jump(int page) => pages.Jump(page);

    /// <summary>
    /// Returns "" when the node or the key is missing, so callers compare against string literals
    /// without null checks.
    /// </summary>
    static string Text(JsonNode? value, string key)
        => value?[key]?.GetValue<string>() ?? "";

    /// <summary>
    /// Line height is one and a half times the font size, for example 22.5 for the default 15.
    /// </summary>
    static TextBlock Prose(string text, double size = 15, bool monospace = false) {
        var value = new TextBlock {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            LineHeight = size * 1.5
        };
        if (monospace) {
            value.FontFamily = new FontFamily("Consolas");
        }
        return value;
    }

    /// <summary>
    /// The binding key joins id and revision with "/"; binding the same pair again returns at once
    /// and keeps the cache and scroll position.
    /// </summary>
    internal async Task BindAsync(string id, string revision, int page) {
        var next = id + "/" + revision;
        if (identity == next) return;
        // Clear also empties identity, which is set again right after so a concurrent rebind with
        // the same key short-circuits.
        Clear();
        identity = next;
        documentId = id;
        try {
            await pages.BindAsync(id, next, page);
        } catch {
            // Resetting identity on failure means a later call with the same id and revision
            // performs the bind again instead of returning early.
            identity = "";
            throw;
        }
    }

    /// <summary>
    /// Fetches metadata when the page is not cached, or when a cached decorations or background
    /// path no longer exists on disk, so deleted cache files trigger a refetch.
    /// </summary>
    async Task<UIElement?> BuildOverlayAsync(int pageNumber, double pageWidth, double pageHeight, ImageSource? source) {
        var current = generation;
        if (!metadata.TryGetValue(pageNumber, out var result)
            || Text(result, "decorationsImage") is { Length: > 0 } decorations && !File.Exists(decorations)
            || Text(result, "backgroundImage") is { Length: > 0 } cached && !File.Exists(cached)) {
            result = await backend.CallAsync("reading_page", new JsonObject {
                ["document_id"] = documentId,
                ["page"] = pageNumber
            });
            // Checked after the await because Clear may have run meanwhile; a null backend result
            // also yields no overlay.
            if (current != generation || result is null) return null;
            metadata[pageNumber] = result;
            PageMetadataChanged?.Invoke();
        }

        // The canvas is clipped to the page so boxes that extend past the page edge do not draw
        // outside it.
        var overlay = new Canvas {
            Width = pageWidth,
            Height = pageHeight,
            Clip = new RectangleGeometry {
                Rect = new Rect(0, 0, pageWidth, pageHeight)
            }
        };
        var blocks = result["blocks"]?.AsArray() ?? new JsonArray();
        var background = result["backgroundImage"]?.GetValue<string>() ?? "";
        var hasBackground = background.Length > 0;
        // Null when the metadata has no backgroundBlocks list; in that case every block counts as
        // positioned.
        var positioned = result["backgroundBlocks"]?.AsArray()
            .Select(value => value!.GetValue<string>())
            .ToHashSet();
        // Any failure to load the background, including a decoded image with zero width or height,
        // is rethrown as one InvalidOperationException carrying the user message and the original
        // error.
        if (hasBackground) {
            var image = new BitmapImage();
            try {
                var file = await StorageFile.GetFileFromPathAsync(background);
                using var stream = await file.OpenReadAsync();
                await image.SetSourceAsync(stream);
                if (image.PixelWidth <= 0 || image.PixelHeight <= 0) {
                    throw new InvalidOperationException("背景图片为空。");
                }
            } catch (Exception error) {
                throw new InvalidOperationException("译文背景未能加载，已保留原页。请重新定位此页以重试。", error);
            }
            // The image loads through several awaits, so the generation is checked again before
            // anything is added.
            if (current != generation) return null;
            overlay.Children.Add(new Image {
                Source = image,
                Width = pageWidth,
                Height = pageHeight,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false
            });
        }

        // Adds either the source-region blocks or the text blocks. Blocks without a four-element
        // bbox are skipped here and only reach the page-details flyout. A block counts as
        // positioned when there is no backgroundBlocks list, or when a background exists and lists
        // its id.
        void addRegions(bool sourceRegions) {
            foreach (var block in blocks) {
                if ((block?["bbox"] as JsonArray) is not { Count: 4 } bbox) continue;
                var kind = Text(block, "kind");
                if (IsSourceRegion(kind) != sourceRegions) continue;
                var blockId = Text(block, "id");
                AddBlock(overlay, block!, bbox, current, pageNumber, pageWidth, pageHeight, source,
                    hasBackground, positioned is null || hasBackground && positioned.Contains(blockId),
                    result["layoutRightEdges"]?[blockId]?.GetValue<double>(),
                    result["cellLayouts"]?[blockId]);
            }
        }

        if (hasBackground) {
            // A positioned parent owns table/figure box and cell geometry. Recover only
            // unconfirmed model regions rather than adding a second slightly offset copy.
            addRegions(true);
        }
        // Text blocks sit above background-mode source regions and below non-background source
        // regions, so clipped original tables and figures stay on top when no background is
        // present.
        addRegions(false);
        // The decorations image is drawn only without a background image, above the text blocks
        // and below the source regions added next.
        if (!hasBackground) {
            var image = result["decorationsImage"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(image)) {
                overlay.Children.Add(new Image {
                    Source = new BitmapImage(new Uri(image)),
                    Width = pageWidth,
                    Height = pageHeight,
                    Stretch = Stretch.Fill,
                    IsHitTestVisible = false
                });
            }
        }
        if (!hasBackground) {
            addRegions(true);
        }
        return overlay;
    }

    /// <summary>
    /// Maps page_status to a notice, using the backend error text for source_fallback when present,
    /// then appends any decorations_error; Trim removes the leading space left when only the
    /// decorations error exists.
    /// </summary>
    static string PageMessage(JsonNode result) {
        var message = Text(result, "page_status") switch {
            "not_selected" => "本页未生成译文，显示原页。",
            "source_fallback" => Text(result, "error") is { Length: > 0 } error ? error : "本页解析未完成，保留原页。",
            _ => ""
        };
        var decorations = Text(result, "decorations_error");
        if (decorations.Length > 0) {
            message = message + " " + decorations;
        }
        return message.Trim();
    }

    /// <summary>
    /// Null entries are dropped by OfType; the remaining blocks whose bbox is missing or not four
    /// elements cannot be drawn on the page.
    /// </summary>
    static JsonNode[] UnlocatedBlocks(JsonNode result) =>
        (result["blocks"]?.AsArray() ?? new JsonArray())
            .OfType<JsonNode>()
            .Where(block => block["bbox"] is not JsonArray { Count: 4 })
            .ToArray();

    /// <summary>
    /// Returns null when the current page is not cached or has neither a message nor unlocated
    /// blocks. For a source_fallback page with 2 unlocated blocks the short text becomes "原文保留 ·
    /// 未定位 2 段", and the details begin with the one-based page number.
    /// </summary>
    internal (string Short, string Details)? CurrentPageNotice {
        get {
            if (!metadata.TryGetValue(CurrentPage - 1, out var result)) return null;
            var message = PageMessage(result);
            var unlocated = UnlocatedBlocks(result).Length;
            if (message.Length == 0 && unlocated == 0) return null;
            var parts = new List<string>();
            var status = Text(result, "page_status");
            if (status is "not_selected" or "source_fallback") parts.Add("原文保留");
            else if (message.Length > 0) parts.Add("页面提示");
            if (unlocated > 0) {
                parts.Add($"未定位 {unlocated} 段");
                message += (message.Length > 0 ? "\n" : "") +
                    $"有 {unlocated} 个未定位段落，点击查看完整译文与原文。";
            }
            return (string.Join(" · ", parts), $"第 {CurrentPage} 页：{message}");
        }
    }

    /// <summary>
    /// Lists the notice followed by the details of every unlocated block; their bbox is null, so
    /// their locate button raises LocateRequested with null.
    /// </summary>
    internal Flyout? CurrentPageDetails() {
        var pageNumber = CurrentPage - 1;
        // Captured before the flyout is built so its buttons ignore clicks after the document
        // changes.
        var current = generation;
        if (!metadata.TryGetValue(pageNumber, out var result) || CurrentPageNotice is not { } notice) return null;
        var stack = new StackPanel { Spacing = 20 };
        var flyout = DetailsFlyout(stack);
        stack.Children.Add(Prose(notice.Details, 12));
        foreach (var block in UnlocatedBlocks(result)) {
            stack.Children.Add(BlockDetails(block, null, current, pageNumber, flyout));
        }
        return flyout;
    }

    /// <summary>
    /// The bbox is [left, top, right, bottom] in page units; right and bottom are clamped to the
    /// page before widths are taken. For example, [100, 50, 700, 80] on a 612-wide page gives width
    /// 512 and height 30.
    /// </summary>
    void AddBlock(Canvas overlay, JsonNode block, JsonArray bbox, int current, int pageNumber,
        double pageWidth, double pageHeight, ImageSource? source, bool hasBackground, bool positioned,
        double? layoutRight, JsonNode? cellLayout) {
        var left = bbox[0]!.GetValue<double>();
        var top = bbox[1]!.GetValue<double>();
        var width = Math.Min(pageWidth, bbox[2]!.GetValue<double>()) - left;
        var height = Math.Min(pageHeight, bbox[3]!.GetValue<double>()) - top;
        if (width <= 0 || height <= 0) return;
        // A cell layout replaces both left and width from the recorded cell edges, which applies
        // only to positioned blocks on a page with a background image.
        if (hasBackground && positioned && cellLayout is not null) {
            left = cellLayout["left"]!.GetValue<double>();
            width = cellLayout["right"]!.GetValue<double>() - left;
        } else if (hasBackground && positioned && layoutRight is { } cleanRight) {
            // Extend toward the first recorded graphic/text edge without crossing it or the
            // clean background copy's printable right boundary.
            width = Math.Max(width, Math.Min(cleanRight, pageWidth) - left);
        }
        var kind = Text(block, "kind");
        var status = Text(block, "status");
        var translation = Text(block, "translatedText");
        // A transparent brush rather than none keeps the whole box hit-testable, and the clip
        // stops content from spilling out of the block.
        var host = new Grid { Width = width, Height = height, Background = new SolidColorBrush(Colors.Transparent), Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) } };
        var hasIntegratedContent = false;
        if (IsSourceRegion(kind) && !hasBackground) {
            // Overlay a PDF-space clip of the original page so a large model bbox cannot
            // cover neighbouring original content.
            var sourceImage = new Image { Width = pageWidth, Height = pageHeight, Stretch = Stretch.Fill, IsHitTestVisible = false, Source = source };
            var clip = new Canvas {
                Width = width,
                Height = height,
                IsHitTestVisible = false,
                Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) }
            };
            // Negative offsets line the full-page image up so the clip window shows exactly the
            // block's own area of the original page.
            Canvas.SetLeft(sourceImage, -left);
            Canvas.SetTop(sourceImage, -top);
            clip.Children.Add(sourceImage);
            host.Children.Add(clip);
        }
        // Translated text is drawn only for text, heading and list blocks with a non-blank
        // translation that are positioned; other blocks keep the original page visible underneath.
        if ((kind == "text" || kind == "heading" || kind == "list") && status == "translated"
            && !string.IsNullOrWhiteSpace(translation) && positioned) {
            // Without a background image the block's paper colour, default white, hides the
            // original text beneath; with one, the background already provides a clean page.
            var paper = ReadColor(block["backgroundColor"], Colors.White);
            if (!hasBackground) {
                host.Background = new SolidColorBrush(paper);
            }
            var (content, overflow) = TranslatedContent(
                block, width, height, pageWidth, pageHeight, source, paper,
                cellLayout?["alignment"]?.GetValue<string>());
            hasIntegratedContent = overflow;
            host.Children.Add(content);
        }
        // The orange mark shows "…" when the translation did not fit even at the minimum size, and
        // "!" for blocks left in the source language.
        if (hasIntegratedContent || status == "source_fallback") {
            var mark = new Border {
                Background = new SolidColorBrush(Colors.DarkOrange),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                MaxWidth = width,
                MaxHeight = height,
                Child = new TextBlock {
                    Text = hasIntegratedContent ? " … " : " ! ",
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Colors.White)
                }
            };
            host.Children.Add(mark);
        }
        // Zero padding, border, corner radius and minimum sizes make the button's hit area match
        // the block box exactly.
        var button = new Button {
            Content = host,
            Width = width,
            Height = height,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Background = new SolidColorBrush(Colors.Transparent),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, height) }
        };
        var detail = hasIntegratedContent ? "此段译文超出原区域，点击查看全文" : status == "source_fallback" ? "此段未译，点击查看原因或重试" : "点击查看译文与原文";
        AutomationProperties.SetName(button, KindLabel(kind) + "：" + detail);
        ToolTipService.SetToolTip(button, detail);
        AutomationProperties.SetAutomationId(button, "ReadingBlock-" + Text(block, "id"));
        // The flyout is created before its content because BlockDetails needs it to hide itself
        // when an action is clicked.
        var blockFlyout = DetailsFlyout();
        blockFlyout.Content = DetailsScroll(BlockDetails(block, bbox, current, pageNumber, blockFlyout));
        button.Flyout = blockFlyout;
        Canvas.SetLeft(button, left);
        Canvas.SetTop(button, top);
        overlay.Children.Add(button);
    }

    /// <summary>
    /// Sets each candidate size through setSize and measures at a fixed width with unbounded
    /// height, allowing 0.01 tolerance. It returns false, leaving the minimum size applied, when
    /// even the minimum overflows. Otherwise six halvings narrow the gap; with initial 12 and
    /// minimum 8 the final gap is 0.0625.
    /// </summary>
    static bool FitContent(FrameworkElement text, double width, double height, double initial,
        Action<double> setSize, double minimum) {
        bool Fits(double size) {
            setSize(size);
            text.Measure(new Size(width, double.PositiveInfinity));
            return text.DesiredSize.Height <= height + 0.01 && text.DesiredSize.Width <= width + 0.01;
        }
        if (Fits(initial)) return true;
        if (!Fits(minimum)) return false;
        // RichText line wrapping is not monotonic at awkward sizes. Keep the smallest
        // proven fit rather than trusting a bisection midpoint, then return that exact
        // value as the fallback contract: set size, then keep it if it fits.
        var fitting = minimum;
        var overflowing = initial;
        for (var i = 0; i < 6; i++) {
            var midpoint = (fitting + overflowing) / 2;
            if (Fits(midpoint)) {
                fitting = midpoint;
            } else {
                overflowing = midpoint;
            }
        }
        // Bisection may have left an overflowing midpoint applied, so the last proven fit is set
        // again.
        Fits(fitting);
        return true;
    }

    /// <summary>
    /// Accepts only a three-element array of numbers within 0 to 255; any other shape, a
    /// non-numeric entry, or a non-finite or out-of-range value returns the fallback. For example,
    /// [12.6, 0, 255] becomes opaque (13, 0, 255).
    /// </summary>
    static Color ReadColor(JsonNode? node, Color fallback) {
        if (node is JsonArray { Count: 3 } values) {
            var rgb = new byte[3];
            for (var i = 0; i < 3; i++) {
                if (values[i] is not JsonValue value) {
                    return fallback;
                }
                double channel;
                if (value.TryGetValue<double>(out var finite)) {
                    channel = finite;
                } else if (value.TryGetValue<int>(out var whole)) {
                    channel = whole;
                } else {
                    return fallback;
                }
                if (!double.IsFinite(channel) || channel is < 0 or > 255) return fallback;
                rgb[i] = (byte)Math.Round(channel);
            }
            return Color.FromArgb(255, rgb[0], rgb[1], rgb[2]);
        }
        return fallback;
    }

    /// <summary>
    /// Any unlisted kind, including "text", gets the paragraph label.
    /// </summary>
    static string KindLabel(string kind) => kind switch {
        "heading" => "标题",
        "list" => "列表",
        "table" => "表格",
        "formula" => "公式",
        "figure" => "图片",
        "code" => "代码",
        _ => "段落"
    };

    /// <summary>
    /// These kinds show a clipped piece of the original page instead of translated text, and are
    /// layered separately by BuildOverlayAsync.
    /// </summary>
    static bool IsSourceRegion(string kind) => kind is "table" or "formula" or "figure" or "code";

    /// <summary>
    /// Horizontal scrolling is disabled so long text wraps within the 580 maximum width instead of
    /// scrolling sideways.
    /// </summary>
    static ScrollViewer DetailsScroll(UIElement details) {
        var scroll = new ScrollViewer {
            Content = details,
            MaxWidth = 580,
            MaxHeight = 560,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetAutomationId(scroll, "ReadingDetailsScroll");
        return scroll;
    }

    /// <summary>
    /// Content is optional so AddBlock can create the flyout first and fill it once BlockDetails
    /// has a reference to it.
    /// </summary>
    static Flyout DetailsFlyout(UIElement? details = null) {
        var style = new Style {
            TargetType = typeof(FlyoutPresenter)
        };
        style.Setters.Add(new Setter(ScrollViewer.HorizontalScrollModeProperty, ScrollMode.Disabled));
        style.Setters.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        style.Setters.Add(new Setter(UIElement.IsTabStopProperty, true));
        return new Flyout {
            Content = details is null ? null : DetailsScroll(details),
            FlyoutPresenterStyle = style
        };
    }

    /// <summary>
    /// A block counts as having returned source when it is preserved with a model recorded, or
    /// translated with text equal to its source after trimming; such blocks show a note instead of
    /// the translation and get a retry button.
    /// </summary>
    StackPanel BlockDetails(JsonNode block, JsonArray? bbox, int current, int pageNumber, Flyout flyout) {
        var kind = Text(block, "kind");
        var status = Text(block, "status");
        var translation = Text(block, "translatedText");
        var source = Text(block, "sourceText");
        var stack = new StackPanel { Spacing = 10, MaxWidth = 540 };
        stack.Children.Add(new TextBlock {
            Text = KindLabel(kind) + (status == "source_fallback" ? " · 未译，原文保留" : status == "preserved" ? " · 原文保留" : ""),
            FontWeight = FontWeights.SemiBold
        });
        if (status == "source_fallback" && Text(block, "error") is { Length: > 0 } failure) {
            stack.Children.Add(Prose(failure, 12));
        }
        var modelReturnedSource = status == "preserved" && Text(block, "model").Length > 0
            || status == "translated" && translation.Trim() == source.Trim();
        if (modelReturnedSource) {
            stack.Children.Add(Prose("模型返回了原文。", 12));
        }
        if (status == "translated" && !modelReturnedSource && !string.IsNullOrWhiteSpace(translation)) {
            stack.Children.Add(new TextBlock { Text = "完整译文", FontSize = 12 });
            // The indent is rescaled from source units to the 15-point detail font, so an indent
            // of 24 with a source size of 12 becomes 30.
            var indent = block["firstLineIndent"]?.GetValue<double>() ?? 0d;
            if (indent > 0) {
                var rich = new RichTextBlock {
                    FontSize = 15,
                    LineHeight = 22.5,
                    TextIndent = indent * 15 / ReferenceFontSize(block),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                };
                AppendParagraphText(rich, AddParagraph(rich), translation);
                stack.Children.Add(rich);
            } else {
                stack.Children.Add(Prose(translation));
            }
        }
        if (source.Length > 0) {
            stack.Children.Add(new TextBlock { Text = kind == "code" ? "代码原文" : "原文", FontSize = 12 });
            stack.Children.Add(Prose(source, kind == "code" ? 13 : 14, kind == "code"));
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var locate = new Button { Content = "定位原文", FontSize = 12 };
        locate.Click += (_, _) => {
            // Handlers from an older binding do nothing, because the page and block data no longer
            // match the shown document.
            if (current != generation) return;
            flyout.Hide();
            // Sends a deep copy of the bbox, or null for unlocated blocks, so the receiver cannot
            // change the cached metadata.
            LocateRequested?.Invoke(pageNumber, bbox?.DeepClone() as JsonArray);
        };
        actions.Children.Add(locate);
        var addTerm = new Button { Content = "加入术语…", FontSize = 12 };
        ToolTipService.SetToolTip(addTerm, "把这段里的某个词加入术语表，并重译含该词的段落");
        addTerm.Click += (_, _) => {
            if (current != generation) return;
            flyout.Hide();
            AddTermRequested?.Invoke(source);
        };
        actions.Children.Add(addTerm);
        if (status == "source_fallback" || modelReturnedSource) {
            var retry = new Button { Content = "重试此段", FontSize = 12 };
            // The button stays disabled while the retry task runs and is re-enabled only if the
            // same document is still bound.
            retry.Click += async (_, _) => {
                if (current != generation) return;
                retry.IsEnabled = false;
                flyout.Hide();
                try {
                    if (RetryRequested is not null) await RetryRequested(Text(block, "id"));
                } finally {
                    if (current == generation) retry.IsEnabled = true;
                }
            };
            actions.Children.Add(retry);
        }
        stack.Children.Add(actions);
        return stack;
    }

    // Split a template into text and inline-math fragments, in the order they appear.
    static IEnumerable<MathFragment> MathFragments(string template, JsonArray spans) {
        // Each round finds the earliest occurrence of any span token at or after next, with ties
        // going to the earlier span. Spans with empty tokens are ignored. Text before the match is
        // yielded, then the span with empty text. With tokens "M1" and "M2", "see M1 and M2"
        // yields "see ", M1, " and ", M2.
        int next = 0;
        while (next < template.Length) {
            int position = template.Length;
            var token = "";
            JsonNode? selected = null;
            foreach (var value in spans) {
                var current = value?["token"]?.GetValue<string>() ?? "";
                if (current.Length == 0) continue;
                var index = template.IndexOf(current, next, StringComparison.Ordinal);
                if (index >= 0 && index < position) {
                    position = index;
                    token = current;
                    selected = value;
                }
            }
            if (position > next) {
                yield return new MathFragment(template[next..position], null);
            }
            // When no token remains, position equals the template length, so the tail was already
            // yielded above before stopping.
            if (selected is null) break;
            yield return new MathFragment("", selected);
            next = position + token.Length;
            selected = null;
        }
    }

    /// <summary>
    /// Math is null for plain text fragments; otherwise Text is empty and Math holds the span
    /// record.
    /// </summary>
    readonly record struct MathFragment(string Text, JsonNode? Math);

    /// <summary>
    /// The zero margin lets consecutive paragraphs stack without extra spacing.
    /// </summary>
    static Paragraph AddParagraph(RichTextBlock rich) {
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        rich.Blocks.Add(paragraph);
        return paragraph;
    }

    // A RichText paragraph cannot contain hard returns; an internal annotation line break
    // is therefore a new paragraph rather than text in the previous one.
    static Paragraph AppendParagraphText(RichTextBlock rich, Paragraph paragraph, string text) {
        // Line endings are normalised first; empty lines still create an empty paragraph. The last
        // paragraph is returned so following inline math continues on it. For example, "a\nb"
        // makes two paragraphs and returns the second.
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        for (var i = 0; i < lines.Length; i++) {
            if (i > 0) paragraph = AddParagraph(rich);
            if (lines[i].Length > 0) {
                paragraph.Inlines.Add(new Run { Text = lines[i] });
            }
        }
        return paragraph;
    }

    // Fitting runs from the model's native size. The fixed assumption remains only for
    // records without measured font metadata.
    static double ReferenceFontSize(JsonNode block)
        => block["sourceFontSize"] is JsonValue native && native.TryGetValue<double>(out var size)
            && double.IsFinite(size) && size > 0
            ? size
            : Text(block, "kind") == "heading" ? 18 : 12;

    static (FrameworkElement Content, bool Overflow) TranslatedContent(
        JsonNode block, double width, double height, double pageWidth, double pageHeight,
        ImageSource? source, Color background, string? alignment) {
        var heading = Text(block, "kind") == "heading";
        var reference = ReferenceFontSize(block);
        var indent = block["firstLineIndent"]?.GetValue<double>() ?? 0d;
        // Uses luma weights, so a paper colour of (40, 40, 40) gives 40 and white ink, while white
        // paper gives black ink; an explicit foregroundColor still wins.
        var contrasting = background.R * 0.299 + background.G * 0.587 + background.B * 0.114 < 128
            ? Colors.White : Colors.Black;
        var ink = new SolidColorBrush(ReadColor(block["foregroundColor"], contrasting));
        TextAlignment? alignmentValue = alignment switch {
            "center" => TextAlignment.Center,
            "right" => TextAlignment.Right,
            "left" => TextAlignment.Left,
            _ => null
        };
        // For reference 12 the minimum is 8; for a table cell with reference 6 it is 5.1; the
        // floor of 5 applies when reference is 4. The maximum is raised to at least the minimum,
        // so reference 4 fits from 5 to 5.
        var minimum = Math.Max(5, Math.Min(Text(block, "sourceType") == "table_cell" ? 6.5 : 8, reference * 0.85));
        var maximum = Math.Max(minimum, reference);
        // A measured sourceBold value wins over the heading default of semibold.
        var fontWeight = block["sourceBold"]?.GetValue<bool>() is { } measured
            ? (measured ? FontWeights.Bold : FontWeights.Normal)
            : heading ? FontWeights.SemiBold : FontWeights.Normal;
        var spans = block["inlineMath"] as JsonArray;
        var template = Text(block, "translatedTemplate");
        var hasMath = spans?.Count > 0 && template.Length > 0;
        // A plain TextBlock is enough when there is no inline math and no first-line indent;
        // otherwise RichTextBlock is used for paragraphs, indent and embedded pictures.
        if (!hasMath && indent == 0) {
            var plain = new TextBlock {
                Text = Text(block, "translatedText"),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                FontWeight = fontWeight,
                Foreground = ink,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                IsHitTestVisible = false
            };
            if (alignmentValue is { } plainAlignment) plain.TextAlignment = plainAlignment;
            var overflow = !FitContent(plain, width, height, maximum, size => {
                plain.FontSize = size;
                plain.LineHeight = size * 1.15;
            }, minimum);
            // The size is fixed after fitting, so an overflowing translation is cut with an
            // ellipsis at the block edge.
            plain.Width = width; plain.Height = height;
            return (plain, overflow);
        }
        var rich = new RichTextBlock {
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontWeight = fontWeight,
            Foreground = ink,
            IsTextSelectionEnabled = false,
            IsHitTestVisible = false
        };
        if (alignmentValue is { } value) rich.TextAlignment = value;
        var paragraph = AddParagraph(rich);
        // Keeps each picture's natural size so the fitting callback can rescale it relative to the
        // reference font size.
        var scaledPictures = new List<(Viewbox Picture, double Width, double Height)>();
        IEnumerable<MathFragment> fragments = hasMath
            ? MathFragments(template, spans!)
            : [new MathFragment(Text(block, "translatedText"), null)];
        foreach (var fragment in fragments) {
            if (fragment.Math is null) {
                // Explanation blocks and split final lines keep explicit paragraph boundaries.
                paragraph = AppendParagraphText(rich, paragraph, fragment.Text);
                continue;
            }
            // Math without a usable bbox is shown as its LaTeX text between dollar signs.
            if ((fragment.Math["bbox"] as JsonArray) is not { Count: 4 } box) {
                paragraph.Inlines.Add(new Run { Text = "$" + Text(fragment.Math, "latex") + "$" });
                continue;
            }
            // The crop is padded by 0.75 on each side and clamped to the page before its size is
            // checked.
            var pictLeft = Math.Max(0, box[0]!.GetValue<double>() - 0.75);
            var pictTop = Math.Max(0, box[1]!.GetValue<double>() - 0.75);
            var pictRight = Math.Min(pageWidth, box[2]!.GetValue<double>() + 0.75);
            var pictBottom = Math.Min(pageHeight, box[3]!.GetValue<double>() + 0.75);
            var pictWidth = pictRight - pictLeft;
            var pictHeight = pictBottom - pictTop;
            if (pictWidth <= 0 || pictHeight <= 0) {
                paragraph.Inlines.Add(new Run { Text = "$" + Text(fragment.Math, "latex") + "$" });
                continue;
            }
            // Vector/text graphics need a real PDF-space canvas. A full-page Image offset in
            // a Border clips only the image bitmap and bleeds every other layer back through.
            var crop = new Canvas {
                Width = pictWidth,
                Height = pictHeight,
                Clip = new RectangleGeometry { Rect = new Rect(0, 0, pictWidth, pictHeight) }
            };
            var pagePicture = new Image { Width = pageWidth, Height = pageHeight, Source = source, Stretch = Stretch.Fill };
            Canvas.SetLeft(pagePicture, -pictLeft);
            Canvas.SetTop(pagePicture, -pictTop);
            crop.Children.Add(pagePicture);
            // The Viewbox scales the cropped page region as a whole, so its width and height can
            // follow the font size.
            var picture = new Viewbox { Child = crop, Stretch = Stretch.Uniform, Width = pictWidth, Height = pictHeight };
            scaledPictures.Add((picture, pictWidth, pictHeight));
            paragraph.Inlines.Add(new InlineUIContainer { Child = picture });
        }
        // Indent and pictures scale by size divided by reference, so with reference 10 and size 8
        // a 20 by 10 picture becomes 16 by 8. Line height is fixed only without math, leaving the
        // default automatic line height when taller inline pictures are present.
        var richOverflow = !FitContent(rich, width, height, maximum, size => {
            rich.FontSize = size;
            if (!hasMath) rich.LineHeight = size * 1.15;
            rich.TextIndent = indent * size / reference;
            foreach (var item in scaledPictures) {
                item.Picture.Width = item.Width * size / reference;
                item.Picture.Height = item.Height * size / reference;
            }
        }, minimum);
        rich.Width = width; rich.Height = height;
        return (rich, richOverflow);
    }

}
