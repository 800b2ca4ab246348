/*
 * Shows a PDF as a vertical stack of page surfaces inside a ScrollViewer, getting page sizes,
 * rendered bitmaps and text tokens from a backend client. The reading position is kept as an
 * Anchor (page plus fraction), so it survives resizes and zoom. BindAsync builds one PageView per
 * page and ArrangePages sizes them and recomputes scroll offsets. RefreshVisible and PumpAsync
 * render only the pages near the viewport and release images for pages outside it. A generation
 * counter, bumped by Clear, lets each awaited backend call notice that the document changed and
 * drop its result. Pointer handlers on each page turn drags, double taps and context requests into
 * token-based selections, link events and annotation events, drawn on canvases stacked over the
 * page image.
 */
using Microsoft.UI;

using Microsoft.UI.Input;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Automation;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Controls.Primitives;

using Microsoft.UI.Xaml.Input;

using Microsoft.UI.Xaml.Media;

using Microsoft.UI.Xaml.Media.Imaging;

using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Text;

using System.Text.Json;

using System.Text.Json.Nodes;

using System.Threading.Tasks;

using Windows.ApplicationModel.DataTransfer;

using Windows.Foundation;

using Windows.System;

using Windows.UI;



namespace PageBridge.Windows;



/// <summary>A continuous PDF reading sheet with exact anchor restoration.</summary>

internal sealed class ContinuousPdfPane

{

    /// <summary>
    /// Reading position as a zero-based page index plus a position within that page, used to
    /// restore the scroll location after layout changes.
    /// </summary>
    internal readonly record struct Anchor(int Page, double Fraction);

    /// <summary>
    /// Read once when the type is initialized; true only when the process was started with the
    /// validation argument, and it gates SelectionTrace.
    /// </summary>
    private static readonly bool TraceSelection =

        Environment.GetCommandLineArgs().Contains("--reader-validation");

    private readonly BackendClient backend;

    private readonly bool allowSelection;

    private readonly StackPanel stack;

    /// <summary>
    /// Parallel lists indexed by zero-based page: BindAsync appends to both in the same iteration
    /// and Clear empties both.
    /// </summary>
    private readonly List<PageSize> sizes = [];

    private readonly List<PageView> views = [];

    /// <summary>
    /// Optional callback run after a page bitmap is assigned, with page index, PDF width, PDF
    /// height and the bitmap. Its element goes into the page's Overlay only if the page is still
    /// visible at the same render width.
    /// </summary>
    internal Func<int, double, double, ImageSource, Task<Microsoft.UI.Xaml.UIElement>>? PageOverlayRequested;

    /// <summary>
    /// Maps (page, render width) to the file path returned by the render call; an entry is reused
    /// only while that file still exists.
    /// </summary>
    private readonly Dictionary<(int Page, int Width), string> cache = [];

    /// <summary>
    /// Pairs whose render or decode failed; PumpAsync skips them until Jump or SetActive(true)
    /// empties the set.
    /// </summary>
    private readonly HashSet<(int Page, int Width)> failed = [];

    /// <summary>
    /// Filled by ArrangePages with one entry per page; MoveTo treats a length that differs from
    /// views.Count as layout not ready.
    /// </summary>
    private double[] offsets = [];

    private double[] pageHeights = [];

    /// <summary>
    /// documentId is sent to the backend; identity is the key given to BindAsync and lets a
    /// repeated bind with the same key skip reloading.
    /// </summary>
    private string documentId = "", identity = "";

    /// <summary>
    /// Incremented by Clear; each async path captures it and discards its result when it no longer
    /// matches.
    /// </summary>
    private int generation;

    /// <summary>
    /// pumping keeps a single PumpAsync loop running; arranging blocks re-entrant ArrangePages and
    /// hides ViewChanged during its own ChangeView; active false stops rendering.
    /// </summary>
    private bool pumping, arranging, active = true;

    /// <summary>
    /// zoom multiplies the width that fits the viewport; paperWidth is the current page width in
    /// DIPs, 500 until the first arrange.
    /// </summary>
    private double zoom = 1, paperWidth = 500;

    /// <summary>
    /// Anchor to apply at the next ArrangePages when MoveTo or BindAsync ran before layout was
    /// possible.
    /// </summary>
    private Anchor? pending;

    private JsonArray searchHits = [];

    private JsonArray annotationItems = [];

    /// <summary>
    /// Page that owns the current pointer press, or -1 when none.
    /// </summary>
    private int selectingPage = -1;

    /// <summary>
    /// Bumped by ClearSelection so a press handler still awaiting text can tell its selection was
    /// reset.
    /// </summary>
    private int selectionEpoch;

    /// <summary>
    /// Points in the pressed page surface's DIP coordinates.
    /// </summary>
    private Point selectionStart, selectionEnd;

    /// <summary>
    /// Set once pointer movement exceeds 3 DIPs and stays set until the next press.
    /// </summary>
    private bool selectionDragged;



    internal ScrollViewer Scroll { get; }

    /// <summary>
    /// One-based. Within 1 DIP of the scroll bottom it reports the last page, so a final page that
    /// never reaches the viewport top still counts as current; with 10 pages at the bottom it
    /// returns 10.
    /// </summary>
    internal int CurrentPage =>

        views.Count > 0 && Scroll.ScrollableHeight > 0 &&

        Scroll.VerticalOffset >= Scroll.ScrollableHeight - 1 ? views.Count : Position.Page + 1;

    internal event Action<ContinuousPdfPane>? PositionChanged, Activated;

    /// <summary>
    /// Carries render and text-load failure messages, raised only when the failing work belongs to
    /// the current generation.
    /// </summary>
    internal event Action<string>? PreviewError;



    /// <summary>
    /// Computed on demand from the current VerticalOffset and the last arranged offsets and
    /// heights.
    /// </summary>
    internal Anchor Position

    {

        get

        {

            // Size of one physical pixel in DIPs, e.g. 1 / 1.5 ≈ 0.667 at 150% scaling.
            double unit = 1 / (Scroll.XamlRoot?.RasterizationScale ?? 1);

            var (index, fraction) = PageScrollGeometry.Locate(Scroll.VerticalOffset, offsets, pageHeights, unit);

            return new(index, fraction);

        }

    }



    /// <summary>
    /// With allowSelection false, the keyboard copy handler, the per-page pointer and menu handlers
    /// and the text loading in PumpAsync are all skipped.
    /// </summary>
    internal ContinuousPdfPane(BackendClient backend, bool allowSelection = true)

    {

        this.backend = backend;

        this.allowSelection = allowSelection;

        stack = new StackPanel

        {

            Spacing = 16,

            HorizontalAlignment = HorizontalAlignment.Center

        };

        Scroll = new ScrollViewer

        {

            Content = stack,

            Padding = new Thickness(16),

            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,

            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,

            HorizontalScrollMode = ScrollMode.Enabled,

            VerticalScrollMode = ScrollMode.Enabled,

            HorizontalContentAlignment = HorizontalAlignment.Center

        };

        // Resizing re-fits page widths while ArrangePages keeps the reading position.
        Scroll.SizeChanged += (_, _) => ArrangePages();

        Scroll.ViewChanged += (_, _) =>

        {

            // During ArrangePages the view change comes from its own ChangeView, so position
            // events are suppressed; ArrangePages calls RefreshVisible itself when done.
            if (!arranging) { PositionChanged?.Invoke(this); RefreshVisible(); }

        };

        // Registered with handledEventsToo so Activated still fires when a page handler marks the
        // press handled, as the page PointerPressed handler does.
        Scroll.AddHandler(UIElement.PointerWheelChangedEvent,

            new PointerEventHandler((_, _) => Activated?.Invoke(this)), true);

        Scroll.AddHandler(UIElement.PointerPressedEvent,

            new PointerEventHandler((_, _) => Activated?.Invoke(this)), true);

        Scroll.GotFocus += (_, _) => Activated?.Invoke(this);

        // The first real arrange usually happens here or on SizeChanged, since ArrangePages does
        // nothing while ActualWidth is 40 or less.
        Scroll.Loaded += (_, _) => { ArrangePages(); RefreshVisible(); };

        // Lets the viewer take focus, which the page press handler requests so that Ctrl+C reaches
        // the KeyDown handler.
        Scroll.IsTabStop = true;

        if (allowSelection)

            AttachSelectionKeyboard();

    }



    /// <summary>
    /// page is one-based. If the same key is already loaded, only jumps; otherwise rebuilds every
    /// page from the backend's page_info.
    /// </summary>
    internal async Task BindAsync(string id, string key, int page)

    {

        if (identity == key && sizes.Count > 0)

        {

            Jump(page);

            return;

        }

        // Clear bumps generation, so in-flight work for the previous document drops its results.
        Clear();

        identity = key;

        documentId = id;

        // Stored as zero-based and clamped, so page 0 or 1 both mean index 0; ArrangePages applies
        // it.
        pending = new(Math.Max(0, page - 1), 0);

        int current = generation;

        var info = await backend.CallAsync("page_info",

            new JsonObject { ["document_id"] = id });

        // A Clear or another bind during the await changed generation, so this stale answer is
        // ignored.
        if (current != generation) return;

        foreach (var node in info?["pages"]?.AsArray() ?? [])

        {

            double width = node?["width"]?.GetValue<double>() ?? 0;

            double height = node?["height"]?.GetValue<double>() ?? 0;

            // Any non-positive dimension ends the loop with an exception that propagates to the
            // caller.
            if (width <= 0 || height <= 0)

                throw new InvalidOperationException("PDF 页面的尺寸无效。");

            // Rotation defaults to 0 and is used only to place underlines in AddRect.
            sizes.Add(new(width, height,

                node?["rotation"]?.GetValue<int>() ?? 0));

            var image = new Image

            {

                Stretch = Stretch.Uniform,

                HorizontalAlignment = HorizontalAlignment.Stretch,

                VerticalAlignment = VerticalAlignment.Stretch

            };

            var placeholder = new TextBlock

            {

                Text = $"第 {sizes.Count} 页",

                Foreground = new SolidColorBrush(Colors.Gray),

                FontSize = 12,

                HorizontalAlignment = HorizontalAlignment.Center,

                VerticalAlignment = VerticalAlignment.Center

            };

            // Provisional height from the page ratio, e.g. 612×792 at width 500 gives about 647;
            // ArrangePages replaces it with a pixel-aligned value.
            var paper = new Grid

            {

                Background = new SolidColorBrush(Colors.White),

                Width = paperWidth,

                Height = paperWidth * height / width

            };

            // Later children draw on top: placeholder, image, overlay, search hits, markup, then
            // selection. Search and selection layers ignore hit tests; the markup canvas does not,
            // so note buttons take clicks.
            paper.Children.Add(placeholder);

            paper.Children.Add(image);

            var view = new PageView

            {

                Paper = paper,

                Image = image,

                Placeholder = placeholder

            };

            paper.Children.Add(view.Overlay);

            paper.Children.Add(view.SearchLayer);

            paper.Children.Add(view.Markup);

            paper.Children.Add(view.SelectionLayer);

            views.Add(view);

            // Handlers capture this index, which equals the page's position in views and sizes.
            if (allowSelection) AttachSelection(view, views.Count - 1);

            stack.Children.Add(paper);

        }

        // Applies the pending anchor when the viewer is wide enough; otherwise pending waits for
        // Loaded or SizeChanged.
        ArrangePages();

    }



    /// <summary>
    /// Runs ClearSelection before the views are dropped, so their selection layers are emptied and
    /// SelectionChanged fires once.
    /// </summary>
    internal void Clear()

    {

        generation++;

        identity = documentId = "";

        pending = null;

        ClearSelection();

        annotationItems = [];

        searchHits = [];

        selectingPage = -1;

        foreach (var view in views)

        {

            // Detaches bitmaps and overlays from the old pages before the lists are cleared.
            view.Image.Source = null;

            view.Overlay.Child = null;

        }

        sizes.Clear();

        views.Clear();

        stack.Children.Clear();

        offsets = [];

        pageHeights = [];

        cache.Clear();

        failed.Clear();

    }



    /// <summary>
    /// Turning active on empties the failure set so failed pages are retried, then re-arranges and
    /// resumes rendering; turning it off only stops PumpAsync at its next loop check.
    /// </summary>
    internal void SetActive(bool value)

    {

        active = value;

        if (active)

        {

            failed.Clear();

            ArrangePages();

            RefreshVisible();

        }

    }



    internal void SetZoom(double value)

    {

        // Changes under 0.001 are ignored and cause no re-layout.
        if (Math.Abs(zoom - value) < 0.001) return;

        zoom = value;

        ArrangePages();

    }



    /// <summary>
    /// page is one-based. Clearing failures here lets a page that failed earlier render again after
    /// navigation.
    /// </summary>
    internal void Jump(int page)

    {

        failed.Clear();

        MoveTo(new(Math.Max(0, page - 1), 0));

    }



    /// <summary>
    /// Without pages, with offsets from a different page count, or at width 40 or less, the anchor
    /// is kept as pending and applied by the next ArrangePages.
    /// </summary>
    internal void MoveTo(Anchor anchor)

    {

        if (views.Count == 0 || offsets.Length != views.Count ||

            Scroll.ActualWidth <= 40)

        {

            pending = anchor;

            return;

        }

        double target = PageScrollGeometry.Offset(anchor.Page, anchor.Fraction, offsets, pageHeights);

        // Differences of 1 DIP or less are left alone and cause no view change.
        if (Math.Abs(Scroll.VerticalOffset - target) > 1)

            Scroll.ChangeView(null, target, null, true);

        RefreshVisible();

    }



    /// <summary>
    /// Captures the anchor before resizing (pending first, else Position from the old offsets),
    /// resizes every page, recomputes heights and offsets, then scrolls back to that anchor, so
    /// zooming keeps the reading spot.
    /// </summary>
    private void ArrangePages()

    {

        if (arranging || views.Count == 0 || Scroll.ActualWidth <= 40) return;

        var anchor = pending ?? Position;

        arranging = true;

        try

        {

            // Fits the viewport minus 36 DIPs, at least 120, then applies zoom; e.g. 800 wide at
            // zoom 1.5 gives 764 × 1.5 = 1146.
            paperWidth = Math.Max(120, Scroll.ActualWidth - 36) * zoom;

            double scale = Scroll.XamlRoot?.RasterizationScale ?? 1;

            for (int i = 0; i < views.Count; i++)

            {

                views[i].Paper.Width = paperWidth;

                // Height follows the PDF aspect ratio, e.g. 612×792 at width 764 gives about 988.7
                // before PixelAlignedHeight and the raster scale adjust it.
                views[i].Paper.Height = PageScrollGeometry.PixelAlignedHeight(

                    paperWidth * sizes[i].Height / sizes[i].Width, scale);

                // Overlay shapes are in DIPs derived from paper width, so every layer is redrawn
                // at the new size.
                DrawSearch(i);

                DrawMarkup(i);

                DrawSelection(i);

            }

            pageHeights = views.Select(view => view.Paper.Height).ToArray();

            offsets = PageScrollGeometry.Offsets(pageHeights, stack.Spacing, Scroll.Padding.Top);

            // Forces layout so the scroll extent reflects the new heights before ChangeView, which
            // clamps to the scrollable range.
            Scroll.UpdateLayout();

            // Cleared before scrolling; the anchor was already captured above.
            pending = null;

            Scroll.ChangeView(null, PageScrollGeometry.Offset(

                anchor.Page, anchor.Fraction, offsets, pageHeights), null, true);

        }

        finally { arranging = false; }

        RefreshVisible();

    }



    /// <summary>
    /// Starts at Position.Page and extends while the next page's top lies above the viewport bottom
    /// (viewport counted as at least 100 DIPs), then widens one page each way. Position 4 with
    /// pages 4–5 showing gives 3..6. Without pages it gives (0, -1), an empty range.
    /// </summary>
    private (int First, int Last) VisibleRange()

    {

        if (views.Count == 0 || offsets.Length == 0) return (0, -1);

        int first = Position.Page;

        double bottom = Scroll.VerticalOffset + Math.Max(100, Scroll.ViewportHeight);

        int last = first;

        while (last + 1 < views.Count && offsets[last + 1] < bottom) last++;

        return (Math.Max(0, first - 1), Math.Min(views.Count - 1, last + 1));

    }



    /// <summary>
    /// Target bitmap width in physical pixels, clamped to 140..1800; 764 DIPs at scale 1.5 gives
    /// 1146, while 1400 at scale 2 is capped at 1800.
    /// </summary>
    private int RenderWidth => Math.Clamp(

        (int)Math.Ceiling(paperWidth * (Scroll.XamlRoot?.RasterizationScale ?? 1)),

        140, 1800);



    /// <summary>
    /// Pages outside the range lose their bitmap and overlay and get RenderWidth 0, so they render
    /// again if they come back into range.
    /// </summary>
    private void RefreshVisible()

    {

        var (first, last) = VisibleRange();

        for (int i = 0; i < views.Count; i++)

            if ((i < first || i > last) &&

                (views[i].Image.Source is not null || views[i].RenderWidth != 0))

            {

                views[i].Image.Source = null;

                views[i].Overlay.Child = null;

                views[i].RenderWidth = 0;

                views[i].Placeholder.Visibility = Visibility.Visible;

            }

        // Started without awaiting; the pumping flag keeps this to one loop at a time.
        if (active && !pumping && last >= first && Scroll.Visibility == Visibility.Visible)

            _ = PumpAsync();

    }



    /// <summary>
    /// Renders one page per iteration and recomputes range and width each time, so scrolling or
    /// zooming during an await changes the next choice. Returns when no visible page needs a bitmap
    /// at the current width.
    /// </summary>
    private async Task PumpAsync()

    {

        pumping = true;

        try

        {

            while (active && views.Count > 0 && Scroll.ActualWidth > 40)

            {

                var visible = VisibleRange();

                int width = RenderWidth;

                // Visits pages nearest the current one first; range 3..6 at page 4 gives 4, 3, 5,
                // 6, since OrderBy keeps ties in range order.
                var order = Enumerable.Range(visible.First,

                    Math.Max(0, visible.Last - visible.First + 1))

                    .OrderBy(i => Math.Abs(i - Position.Page));

                // Picks a page whose bitmap is missing or at another width and not marked failed
                // at this width; -1 when none.
                int index = order.FirstOrDefault(i =>

                    views[i].RenderWidth != width && !failed.Contains((i, width)), -1);

                if (index < 0) return;

                int current = generation;

                var view = views[index];

                var key = (index, width);

                try

                {

                    // A cached path is used only while the file still exists; otherwise the
                    // backend renders the page again.
                    if (!cache.TryGetValue(key, out string? path) || !File.Exists(path))

                    {

                        var result = await backend.CallAsync("render",

                            new JsonObject { ["document_id"] = documentId,

                                ["page"] = index, ["width"] = width });

                        // continue returns to the loop condition, which exits once Clear has
                        // emptied the views.
                        if (current != generation) continue;

                        path = result?["path"]?.GetValue<string>() ??

                            throw new InvalidOperationException("预览路径无效。");

                        cache[key] = path;

                    }

                    if (current != generation) continue;

                    visible = VisibleRange();

                    // The page may have scrolled away or the width changed during the await; it is
                    // skipped without assignment and keeps its old RenderWidth, so it can be
                    // picked again later.
                    if (index < visible.First || index > visible.Last ||

                        !active || width != RenderWidth) continue;

                    var bitmap = new BitmapImage();

                    // Hides the placeholder only if this bitmap is still the page's source in the
                    // same generation.
                    bitmap.ImageOpened += (_, _) =>

                    {

                        if (current == generation && view.Image.Source == bitmap)

                            view.Placeholder.Visibility = Visibility.Collapsed;

                    };

                    // A decode failure drops the cache entry and marks the pair failed, so the
                    // page is not retried until Jump or SetActive(true).
                    bitmap.ImageFailed += (_, _) =>

                    {

                        if (current != generation || view.Image.Source != bitmap) return;

                        cache.Remove(key);

                        failed.Add(key);

                        view.RenderWidth = 0;

                        view.Image.Source = null;

                        view.Placeholder.Text = $"第 {index + 1} 页 · 请重新定位此页以重试";

                        view.Placeholder.Visibility = Visibility.Visible;

                    };

                    // The placeholder stays up until ImageOpened fires for this bitmap.
                    view.Placeholder.Visibility = Visibility.Visible;

                    view.Image.Source = bitmap;

                    // Set before decoding finishes, so the next iteration does not pick this page
                    // again.
                    view.RenderWidth = width;

                    // The source is set only after both handlers are attached, so neither event is
                    // missed.
                    bitmap.UriSource = new Uri(path);

                    if (PageOverlayRequested is not null)

                    {

                        // The overlay is attached only if the generation is unchanged and the page
                        // is still visible at the same render width after the await.
                        UIElement overlay = await PageOverlayRequested(

                            index, sizes[index].Width, sizes[index].Height, bitmap);

                        if (current != generation) continue;

                        visible = VisibleRange();

                        if (index >= visible.First && index <= visible.Last &&

                            width == RenderWidth)

                            view.Overlay.Child = overlay;

                    }

                    // Not awaited; LoadTextAsync returns at once if tokens exist or shares a load
                    // already running.
                    if (allowSelection)

                        _ = LoadTextAsync(index, view, current);

                }

                catch (Exception exception)

                {

                    // Errors from a superseded generation are dropped; otherwise the pair is
                    // marked failed so the loop moves to another page instead of retrying this
                    // one.
                    if (current == generation)

                    {

                    view.RenderWidth = 0;

                    view.Overlay.Child = null;

                    failed.Add(key);

                    view.Placeholder.Text = $"第 {index + 1} 页 · 预览暂不可用";

                    PreviewError?.Invoke(exception.Message);

                    }

                }

            }

        }

        finally { pumping = false; }

    }



    /// <summary>
    /// Keeps a deep copy, so later edits to the caller's array do not change the drawn hits.
    /// </summary>
    internal void SetSearchHits(JsonArray hits)

    {

        searchHits = (JsonArray)hits.DeepClone();

        for (int i = 0; i < views.Count; i++) DrawSearch(i);

    }



    private void DrawSearch(int index)

    {

        var canvas = views[index].SearchLayer;

        canvas.Children.Clear();

        // Each hit names a zero-based page and rects in PDF units; AddRect scales them to the page
        // surface.
        foreach (var hit in searchHits.Where(h => h?["page"]?.GetValue<int>() == index))

            foreach (var rect in hit?["rects"]?.AsArray() ?? [])

                AddRect(canvas, PdfRect.Read(rect), index,

                    new SolidColorBrush(Color.FromArgb(105, 255, 194, 0)), false);

    }



    /// <summary>
    /// Ignores hits on a page outside the loaded range. Scrolls so the first rect sits a little
    /// below the viewport top: fraction = Y / height − 0.12, floored at 0; Y 400 on an 800-unit
    /// page gives 0.38.
    /// </summary>
    internal void RevealSearchHit(JsonNode hit)

    {

        int page = hit["page"]?.GetValue<int>() ?? 0;

        if (page < 0 || page >= sizes.Count) return;

        var first = PdfRect.Read(hit["rects"]?.AsArray().FirstOrDefault());

        MoveTo(new(page, Math.Max(0, first.Y / sizes[page].Height - 0.12)));

    }



    /// <summary>
    /// At most one selection, always on a single page; null when nothing is selected.
    /// </summary>
    internal PdfSelection? Selection { get; private set; }

    internal event Action<ContinuousPdfPane>? SelectionChanged;

    internal event Action<ContinuousPdfPane, string>? AnnotationInvoked,

        AnnotationDeleteRequested, SelectionAction;

    internal event Action<ContinuousPdfPane, JsonNode>? LinkInvoked;

    /// <summary>
    /// When validation tracing is on, appends one JSON line per pointer or text event to a
    /// per-process file under local application data; any write error is swallowed.
    /// </summary>
    private static void SelectionTrace(string kind, int page, int count = 0)

    {

        if (!TraceSelection) return;

        try { File.AppendAllText(Path.Combine(

            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),

            "PageBridge-WindowsReaderValidation",

            $"qa-selection-{Environment.ProcessId}.ndjson"),

            JsonSerializer.Serialize(new { kind, page, count }) + "\n"); } catch { }

    }



    /// <summary>
    /// The epoch bump cancels a range that a press handler would otherwise apply after its text
    /// load.
    /// </summary>
    internal void ClearSelection()

    {

        selectionEpoch++;

        Selection = null;

        foreach (var view in views) view.SelectionLayer.Children.Clear();

        SelectionChanged?.Invoke(this);

    }



    /// <summary>
    /// Keeps a deep copy. Items carry id, kind and regions (page plus rect); note items also carry
    /// a page and optional note text.
    /// </summary>
    internal void SetAnnotations(JsonArray items)

    {

        annotationItems = (JsonArray)items.DeepClone();

        for (int i = 0; i < views.Count; i++) DrawMarkup(i);

    }



    /// <summary>
    /// Wires one page's context menu, drag selection, link tooltip, link click and double-tap
    /// selection; index is the page's zero-based position.
    /// </summary>
    private void AttachSelection(PageView view, int index)

    {

        var menu = new MenuFlyout();

        foreach (var command in new[]

        {

            ("复制选中文字", "copy"), ("高亮", "highlight"),

            ("下划线", "underline"), ("添加笔记", "note"),

            ("询问助手", "assistant"), ("加入术语表…", "glossary")

        })

        {

            var item = new MenuFlyoutItem { Text = command.Item1 };

            item.Click += (_, _) =>

            {

                Activated?.Invoke(this);

                // Copy is handled here; other commands are passed on as their command key through
                // SelectionAction.
                if (command.Item2 == "copy") CopySelection();

                else SelectionAction?.Invoke(this, command.Item2);

            };

            menu.Items.Add(item);

        }

        menu.Opening += (_, _) =>

        {

            // Commands need a selection, except the "note" command, which stays enabled without
            // one.
            foreach (var item in menu.Items.OfType<MenuFlyoutItem>())

                item.IsEnabled = Selection is not null || item.Text == "添加笔记";

        };

        // A note button or annotation region under the point opens the annotation menu; otherwise
        // the selection menu. Without a pointer position the selection menu opens at the page.
        view.Paper.ContextRequested += (_, e) =>

        {

            e.Handled = true;

            if (!e.TryGetPosition(view.Paper, out var point))

            {

                menu.ShowAt(view.Paper);

                return;

            }

            var options = new FlyoutShowOptions { Position = point };

            string? marker = NoteMarkerAt(e.OriginalSource as DependencyObject, view)

                ?? AnnotationAt(index, view, point);

            if (!string.IsNullOrEmpty(marker))

                AnnotationMenu(marker).ShowAt(view.Paper, options);

            else

                menu.ShowAt(view.Paper, options);

        };

        // Left-button mouse or pen presses start a selection; touch and other buttons return
        // early. The pointer is captured so moves outside the page still arrive here.
        view.Paper.PointerPressed += async (_, e) =>

        {

            var probe = e.GetCurrentPoint(view.Paper);

            SelectionTrace("pressed", index,

                probe.Properties.IsLeftButtonPressed ? 1 : 0);

            if (!probe.Properties.IsLeftButtonPressed ||

                e.Pointer.PointerDeviceType == PointerDeviceType.Touch) return;

            Activated?.Invoke(this);

            Scroll.Focus(FocusState.Pointer);

            ClearSelection();

            selectingPage = index;

            selectionStart = selectionEnd = probe.Position;

            selectionDragged = false;

            int epoch = selectionEpoch;

            SelectionTrace("capture", index, view.Paper.CapturePointer(e.Pointer) ? 1 : 0);

            e.Handled = true;

            // If the user dragged while text was loading and the selection was not reset, the
            // range is applied once tokens exist.
            await LoadTextAsync(index, view, generation);

            if (epoch == selectionEpoch && selectionDragged) SelectRange(index, view);

        };

        view.Paper.PointerMoved += (_, e) =>

        {

            var moved = e.GetCurrentPoint(view.Paper).Position;

            var moveLink = LinkAt(index, view, moved);

            // Page links show a one-based target (stored page + 1); other links show their url.
            ToolTipService.SetToolTip(view.Paper,

                moveLink is null ? null :

                moveLink["kind"]?.GetValue<string>() == "page"

                    ? "跳转到第 " + ((moveLink["page"]?.GetValue<int>() ?? 0) + 1) + " 页"

                    : moveLink["url"]?.GetValue<string>());

            // Only the page that took the press continues the selection.
            if (selectingPage != index) return;

            selectionEnd = e.GetCurrentPoint(view.Paper).Position;

            // Manhattan distance over 3 DIPs counts as a drag; moving 2 right and 2 down gives 4.
            selectionDragged |= Math.Abs(selectionStart.X - selectionEnd.X) +

                Math.Abs(selectionStart.Y - selectionEnd.Y) > 3;

            if (selectionDragged)

            {

                SelectionTrace("drag", index, view.Tokens?.Count ?? -1);

                SelectRange(index, view);

            }

            e.Handled = true;

        };

        // A drag finalizes the range; a plain click over a link raises LinkInvoked instead. Either
        // way the press state is reset and capture released.
        view.Paper.PointerReleased += (_, e) =>

        {

            SelectionTrace("released", index, 0);

            if (selectingPage != index) return;

            selectionEnd = e.GetCurrentPoint(view.Paper).Position;

            if (selectionDragged) SelectRange(index, view);

            else if (LinkAt(index, view, selectionEnd) is { } link)

                LinkInvoked?.Invoke(this, link);

            selectingPage = -1;

            view.Paper.ReleasePointerCapture(e.Pointer);

            e.Handled = true;

        };

        view.Paper.PointerCanceled += (_, _) =>

        {

            SelectionTrace("canceled", index, 0);

            selectingPage = -1;

            ClearSelection();

        };

        // An annotation under the point takes priority. Otherwise the nearest token is extended
        // left and right over non-whitespace tokens on the same line, selecting a run bounded by
        // whitespace tokens or line ends.
        view.Paper.DoubleTapped += (_, e) =>

        {

            var point = e.GetPosition(view.Paper);

            // DIPs per PDF unit; point coordinates are divided by it to reach PDF units.
            double scale = view.Paper.Width / sizes[index].Width;

            string? annotation = AnnotationAt(index, view, point);

            if (annotation is not null)

            {

                AnnotationInvoked?.Invoke(this, annotation);

                e.Handled = true;

                return;

            }

            var tokens = view.Tokens;

            if (tokens is null || tokens.Count == 0) return;

            Activated?.Invoke(this);

            int first = Nearest(tokens, point.X / scale, point.Y / scale), last = first;

            while (first > 0 && tokens[first - 1].Line == tokens[first].Line &&

                   !string.IsNullOrWhiteSpace(tokens[first - 1].Text)) first--;

            while (last + 1 < tokens.Count && tokens[last + 1].Line == tokens[last].Line &&

                   !string.IsNullOrWhiteSpace(tokens[last + 1].Text)) last++;

            CommitSelection(index, view, first, last);

            e.Handled = true;

        };

    }



    /// <summary>
    /// Returns the id of the first annotation with a region on this page containing the point, ""
    /// if that item has no id, and null if none matches.
    /// </summary>
    private string? AnnotationAt(int index, PageView view, Point point)

    {

        double scale = view.Paper.Width / sizes[index].Width;

        foreach (var item in annotationItems)

        {

            if (item?["regions"] is not JsonArray regions) continue;

            if (regions.Any(r => r?["page"]?.GetValue<int>() == index &&

                PdfRect.Read(r?["rect"]).Contains(point.X / scale, point.Y / scale)))

                return item?["id"]?.GetValue<string>() ?? "";

        }

        return null;

    }



    /// <summary>
    /// Walks the visual tree up from the event source, stopping at the page surface; note buttons
    /// from DrawMarkup carry their annotation id as a string Tag.
    /// </summary>
    private static string? NoteMarkerAt(DependencyObject? source, PageView view)

    {

        for (var node = source; node is not null && node != view.Paper;

             node = VisualTreeHelper.GetParent(node))

            if (node is Button { Tag: string annotationId })

                return annotationId;

        return null;

    }



    /// <summary>
    /// Edit raises AnnotationInvoked and delete raises AnnotationDeleteRequested; automation ids
    /// let UI automation find both items.
    /// </summary>
    private MenuFlyout AnnotationMenu(string id)

    {

        var menu = new MenuFlyout();

        foreach (var command in new (string Text, string AutomationId, bool Delete)[]

        {

            ("编辑笔记…", "AnnotationMenuEdit", false),

            ("删除批注", "AnnotationMenuDelete", true)

        })

        {

            var item = new MenuFlyoutItem { Text = command.Text };

            AutomationProperties.SetAutomationId(item, command.AutomationId);

            item.Click += (_, _) =>

            {

                Activated?.Invoke(this);

                (command.Delete ? AnnotationDeleteRequested : AnnotationInvoked)?.Invoke(this, id);

            };

            menu.Items.Add(item);

        }

        return menu;

    }



    /// <summary>
    /// Ctrl+C copies the selection; the key is marked handled only when a selection existed.
    /// </summary>
    private void AttachSelectionKeyboard() =>

        Scroll.KeyDown += (_, e) =>

        {

            if (e.Key == VirtualKey.C &&

                (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) &

                 global::Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)

            { CopySelection(); e.Handled = Selection is not null; }

        };



    /// <summary>
    /// Existing tokens finish at once; concurrent callers share the task in TextLoad. The finally
    /// clears it, so a failed or superseded load can be retried.
    /// </summary>
    private Task LoadTextAsync(int index, PageView view, int current)

    {

        if (view.Tokens is not null) return Task.CompletedTask;

        return view.TextLoad ??= LoadTextCoreAsync();

        async Task LoadTextCoreAsync()

        {

            try

            {

                var text = await backend.CallAsync("page_text",

                    new JsonObject { ["document_id"] = documentId, ["page"] = index });

                // A generation change discards the result and leaves Tokens null.
                if (generation != current) return;

                view.SourceHash = text?["source_sha256"]?.GetValue<string>() ?? "";

                view.Links = text?["links"]?.DeepClone() as JsonArray ?? [];

                // Token order is kept as given; Nearest and CommitSelection treat index order as
                // reading order, and Line groups tokens into lines.
                view.Tokens = [.. (text?["tokens"]?.AsArray() ?? [])

                    .Select(t => new TextToken(

                        t?["text"]?.GetValue<string>() ?? "",

                        PdfRect.Read(t?["rect"]),

                        t?["line"]?.GetValue<int>() ?? 0))];

                SelectionTrace("text-ready", index, view.Tokens.Count);

            }

            catch (Exception exception)

            {

                if (generation == current)

                    PreviewError?.Invoke("文字层暂不可用：" + exception.Message);

            }

            finally { view.TextLoad = null; }

        }

    }



    /// <summary>
    /// Uses the first link whose rect holds the point in PDF units; none match before text has
    /// loaded, since Links starts empty.
    /// </summary>
    private JsonNode? LinkAt(int index, PageView view, Point point)

    {

        double scale = view.Paper.Width / sizes[index].Width;

        return view.Links.FirstOrDefault(link =>

            PdfRect.Read(link?["rect"]).Contains(point.X / scale, point.Y / scale));

    }



    /// <summary>
    /// Maps both drag ends to their nearest tokens and selects the inclusive span between them,
    /// whatever the drag direction.
    /// </summary>
    private void SelectRange(int index, PageView view)

    {

        var tokens = view.Tokens;

        if (tokens is null || tokens.Count == 0) return;

        double scale = view.Paper.Width / sizes[index].Width;

        int a = Nearest(tokens, selectionStart.X / scale, selectionStart.Y / scale);

        int b = Nearest(tokens, selectionEnd.X / scale, selectionEnd.Y / scale);

        CommitSelection(index, view, Math.Min(a, b), Math.Max(a, b));

    }



    /// <summary>
    /// Linear scan in PDF units: an exact hit (distance 0) stops early, ties keep the earlier
    /// token, and an empty list returns 0, so callers check the count first.
    /// </summary>
    private static int Nearest(List<TextToken> tokens, double x, double y)

    {

        int result = 0;

        double best = double.MaxValue;

        for (int i = 0; i < tokens.Count; i++)

        {

            double d = tokens[i].Rect.Distance(x, y);

            if (d < best) { best = d; result = i; if (d == 0) break; }

        }

        return result;

    }



    private void CommitSelection(int index, PageView view, int first, int last)

    {

        var tokens = view.Tokens!;

        var text = new StringBuilder();

        var rects = new List<PdfRect>();

        int previousLine = -1;

        for (int i = first; i <= last; i++)

        {

            var token = tokens[i];

            if (token.Line != previousLine)

            {

                // Only the previous token's line is compared, so a line number that reappears
                // later starts a new rect.
                if (text.Length > 0) text.AppendLine();

                rects.Add(token.Rect);

                previousLine = token.Line;

            }

            else rects[^1] = rects[^1].Union(token.Rect);

            text.Append(token.Text);

        }

        Selection = string.IsNullOrWhiteSpace(text.ToString()) ? null : new PdfSelection(

            index, view.SourceHash, text.ToString().Trim(), rects);

        // All pages are redrawn so the old selection disappears from whichever page held it.
        for (int i = 0; i < views.Count; i++) DrawSelection(i);

        SelectionChanged?.Invoke(this);

    }



    internal void CopySelection()

    {

        if (Selection is null) return;

        var package = new DataPackage();

        package.SetText(Selection.Text);

        Clipboard.SetContent(package);

    }



    private void DrawSelection(int index)

    {

        var canvas = views[index].SelectionLayer;

        canvas.Children.Clear();

        var selection = Selection;

        if (selection is null || selection.Page != index) return;

        foreach (var rect in selection.Rects)

            AddRect(canvas, rect, index,

                new SolidColorBrush(Color.FromArgb(85, 10, 132, 255)), false);

    }



    /// <summary>
    /// Converts a PDF-unit rect to page DIPs, at least 1 DIP each way. An underline becomes a 1.5
    /// DIP strip: left edge at rotation 90, top at 180, right at 270, bottom otherwise.
    /// </summary>
    private void AddRect(Canvas canvas, PdfRect rect, int page,

        Brush fill, bool underline)

    {

        double scale = views[page].Paper.Width / sizes[page].Width;

        double x = rect.X * scale, y = rect.Y * scale;

        double width = Math.Max(1, rect.Width * scale);

        double height = Math.Max(1, rect.Height * scale);

        if (underline)

            switch (sizes[page].Rotation)

            {

                case 90: width = 1.5; break;

                case 180: height = 1.5; break;

                case 270: x += width; width = 1.5; break;

                default: y += height; height = 1.5; break;

            }

        var shape = new Microsoft.UI.Xaml.Shapes.Rectangle

        {

            Width = width,

            Height = height,

            Fill = fill,

            IsHitTestVisible = false

        };

        Canvas.SetLeft(shape, x);

        Canvas.SetTop(shape, y);

        canvas.Children.Add(shape);

    }



    /// <summary>
    /// Highlights and underlines draw one shape per region on this page. A note whose page matches
    /// gets a 22×22 button at its first region on this page, or at (18, 18) PDF units without one.
    /// </summary>
    private void DrawMarkup(int index)

    {

        var canvas = views[index].Markup;

        canvas.Children.Clear();

        foreach (var item in annotationItems)

        {

            string kind = item?["kind"]?.GetValue<string>() ?? "";

            string id = item?["id"]?.GetValue<string>() ?? "";

            var regions = item?["regions"] as JsonArray ?? [];

            if (kind is "highlight" or "underline")

                foreach (var rect in regions.Where(r => r?["page"]?.GetValue<int>() == index))

                    AddRect(canvas, PdfRect.Read(rect?["rect"]), index,

                        new SolidColorBrush(kind == "underline"

                            ? Colors.OrangeRed : Color.FromArgb(95, 255, 214, 10)),

                        kind == "underline");

            if (kind == "note" &&

                item?["page"]?.GetValue<int>() == index)

            {

                var rectNode = regions.FirstOrDefault(r => r?["page"]?.GetValue<int>() == index);

                var rect = rectNode is null

                    ? new PdfRect(18, 18, 20, 20)

                    : PdfRect.Read(rectNode["rect"]);

                double scale = views[index].Paper.Width / sizes[index].Width;

                var button = new Button

                {

                    Tag = id,

                    Content = "▤",

                    Width = 22,

                    Height = 22,

                    MinHeight = 0,

                    MinWidth = 0,

                    Padding = new Thickness(0),

                    FontSize = 14,

                    Foreground = new SolidColorBrush(Colors.Black),

                    Background = new SolidColorBrush(Colors.Gold),

                    BorderThickness = new Thickness(0),

                    CornerRadius = new CornerRadius(4)

                };

                ToolTipService.SetToolTip(button, item?["note"]?.GetValue<string>() ?? "编辑笔记");

                AutomationProperties.SetName(button, "编辑第 " + (index + 1) + " 页笔记");

                button.Click += (_, _) => { Activated?.Invoke(this); AnnotationInvoked?.Invoke(this, id); };

                // Clamped so the button stays inside the page; at width 764, a scaled X of 760
                // becomes 742.
                Canvas.SetLeft(button, Math.Clamp(rect.X * scale, 0,

                    Math.Max(0, views[index].Paper.Width - 22)));

                Canvas.SetTop(button, Math.Clamp(rect.Y * scale, 0,

                    Math.Max(0, views[index].Paper.Height - 22)));

                canvas.Children.Add(button);

            }

        }

    }



    /// <summary>
    /// Page size in PDF units as reported by page_info, with rotation in degrees.
    /// </summary>
    private sealed record PageSize(double Width, double Height, int Rotation);

    /// <summary>
    /// Per-page UI elements and loaded data, kept in views at the page's index.
    /// </summary>
    private sealed class PageView

    {

        internal required Grid Paper;

        internal required Image Image;

        internal required TextBlock Placeholder;

        /// <summary>
        /// Scales the overlay element uniformly to fill the page surface.
        /// </summary>
        internal readonly Viewbox Overlay = new() { Stretch = Stretch.Uniform };

        internal readonly Canvas Markup = new();

        internal readonly Canvas SelectionLayer = new() { IsHitTestVisible = false };

        internal readonly Canvas SearchLayer = new() { IsHitTestVisible = false };

        /// <summary>
        /// Links and Tokens come from LoadTextAsync; Tokens stays null until a load succeeds, and
        /// TextLoad holds the load in progress.
        /// </summary>
        internal JsonArray Links = [];

        internal List<TextToken>? Tokens;

        internal Task? TextLoad;

        /// <summary>
        /// Copied into each PdfSelection made on this page.
        /// </summary>
        internal string SourceHash = "";

        /// <summary>
        /// Physical pixel width of the bitmap assigned to the page; 0 when none or after a failure.
        /// </summary>
        internal int RenderWidth;

    }

    /// <summary>
    /// Text, rect in PDF units, and a line number that groups tokens for selection.
    /// </summary>
    private sealed record TextToken(string Text, PdfRect Rect, int Line);

}
