/*
 * Shows a panel with a title, a close button, a hint line and an embedded WebView2 that opens an
 * article page and watches its traffic for a PDF. After construction, InitializeAsync must be
 * called: it creates a WebView2 environment whose user data lives under the data root's "webview"
 * folder, hooks the navigation, download, response and new-window events, and then navigates. Each
 * hook that recognises a PDF passes its public address to Resolve, which hands it to the resolved
 * callback once, through the dispatcher queue. All hooks share the disposed and found flags, so
 * after Dispose they do nothing, and after a find further navigations are cancelled.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace PageBridge.Windows;

internal sealed class SciHubBrowserPanel : Grid, IDisposable
{
    private readonly string dataRoot;
    private readonly Uri pageUri;
    /// <summary>
    /// Awaited from Resolve; if it throws, found is cleared and the exception message replaces the
    /// hint, so another PDF can still be tried.
    /// </summary>
    private readonly Func<Uri, Task> resolved;
    private readonly WebView2 webView = new();
    private readonly TextBlock hint = Text("完成页面上的验证后，找到 PDF 会自动导入。", 12, .65);
    /// <summary>
    /// Raw address of the last navigation allowed to start; the response hook compares request
    /// addresses to this string exactly, so it only examines responses for that address.
    /// </summary>
    private string navigation = "";
    /// <summary>
    /// disposed stops every handler, and the catch block, from touching the view once Dispose has
    /// run; found lets only the first PDF through and is reset when the import throws.
    /// </summary>
    private bool disposed, found;

    internal SciHubBrowserPanel(string dataRoot, string doi, Uri pageUri, string title, Func<Uri, Task> resolved, Action close)
    {
        this.dataRoot = dataRoot;
        this.pageUri = pageUri;
        this.resolved = resolved;
        // Three rows: the header, the hint, and then the browser, which takes the remaining
        // height.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        var header = new Grid { ColumnSpacing = 10, Margin = new(18, 14, 18, 6) };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var titles = new StackPanel { Spacing = 3 };
        // The title is trimmed, shown on at most two lines and cut with an ellipsis.
        var heading = Text(title.Trim(), 15, 1);
        heading.FontWeight = FontWeights.SemiBold;
        heading.MaxLines = 2;
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(heading);
        titles.Children.Add(Text("DOI：" + doi, 11, .6));
        header.Children.Add(titles);
        var closeButton = new Button { Content = "关闭", FontSize = 12, MinHeight = 28, Padding = new(10, 5, 10, 5) };
        // The button only calls close; it neither disposes the panel nor closes the WebView2.
        closeButton.Click += (_, _) => close();
        Grid.SetColumn(closeButton, 1);
        header.Children.Add(closeButton);
        Children.Add(header);
        hint.Margin = new(18, 0, 18, 10);
        Grid.SetRow(hint, 1);
        Children.Add(hint);
        Grid.SetRow(webView, 2);
        Children.Add(webView);
    }

    internal async Task InitializeAsync()
    {
        try
        {
            // A user data folder under dataRoot lets browser state such as cookies persist between
            // panels that use the same data root.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                null, Path.Combine(dataRoot, "webview"), new CoreWebView2EnvironmentOptions());
            // The panel may be disposed while an await is pending, so the flag is checked again
            // after each await before the control is used.
            if (disposed) return;
            await webView.EnsureCoreWebView2Async(environment);
            if (disposed) return;
            var core = webView.CoreWebView2;
            core.NavigationStarting += (_, args) =>
            {
                // PublicURL returns null for addresses it refuses (plain http, credentials, ports,
                // loopback, local names, per the tests); those are cancelled, and so is every
                // navigation after dispose or after a find.
                var uri = disposed || found ? null : LiteratureAddress.PublicURL(args.Uri);
                if (uri is null) { args.Cancel = true; return; }
                // Recorded before the PDF check so that the response hook can match the document's
                // own response to this address.
                navigation = args.Uri;
                // An address whose path ends in .pdf is taken directly and is never loaded in the
                // view.
                if (IsPdfPath(uri)) { args.Cancel = true; Resolve(uri); }
            };
            core.DownloadStarting += (_, args) =>
            {
                // Every download is cancelled and marked handled; it is passed on only when its
                // address passes PublicURL and it looks like a PDF by path, MIME type or suggested
                // file name.
                args.Cancel = args.Handled = true;
                var download = args.DownloadOperation;
                if (!disposed && LiteratureAddress.PublicURL(download.Uri) is { } uri
                    && (IsPdfPath(uri) || download.MimeType.StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase)
                        || args.ResultFilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
                    Resolve(uri);
            };
            core.WebResourceResponseReceived += (_, args) =>
            {
                // Only the response for the current navigation address is examined, and only
                // before a find.
                if (disposed || found || args.Request.Uri != navigation) return;
                var headers = args.Response.Headers;
                // Requires a Content-Type that starts with application/pdf after leading spaces,
                // compared case-insensitively; for example "application/pdf; charset=binary"
                // passes.
                if (!headers.Contains("Content-Type")
                    || !headers.GetHeader("Content-Type").TrimStart().StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase)
                    || LiteratureAddress.PublicURL(args.Request.Uri) is not { } uri) return;
                // Stops the page load before handing the address to Resolve.
                core.Stop();
                Resolve(uri);
            };
            core.NewWindowRequested += (_, args) =>
            {
                // Pop-ups never open a second window: a public target is loaded in this view
                // instead, where NavigationStarting filters it again.
                args.Handled = true;
                if (!disposed && LiteratureAddress.PublicURL(args.Uri) is { } uri) core.Navigate(uri.AbsoluteUri);
            };
            // The first address is the only one navigated directly; every later page goes through
            // the handlers above.
            core.Navigate(pageUri.AbsoluteUri);
        }
        catch (Exception)
        {
            // Any failure while creating the environment, attaching the core or hooking events
            // ends here, and the hint points the user to the system browser.
            if (!disposed) hint.Text = "无法启动内置浏览器，可能未安装 Microsoft Edge WebView2 运行时。请在系统浏览器中查看来源页面。";
        }
    }

    private void Resolve(Uri uri)
    {
        // The navigation, download and response hooks can each report the same PDF, so only the
        // first call proceeds.
        if (disposed || found) return;
        found = true;
        hint.Text = "已找到 PDF，正在导入…";
        // Leave the WebView2 event first: the callback closes this panel.
        DispatcherQueue.TryEnqueue(async () =>
        {
            // On failure found is reset so that a later PDF can be imported, and the message is
            // shown only while the panel is still open.
            try { await resolved(uri); }
            catch (Exception ex) { found = false; if (!disposed) hint.Text = ex.Message; }
        });
    }

    /// <summary>
    /// Only the path is checked, so "/a/file.PDF?x=1" counts but a PDF served from "/download" does
    /// not.
    /// </summary>
    private static bool IsPdfPath(Uri uri) => uri.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every text block wraps and is selectable, so the DOI or an error message can be copied.
    /// </summary>
    private static TextBlock Text(string text, double size, double opacity) =>
        new() { Text = text, FontSize = size, Opacity = opacity, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    public void Dispose()
    {
        // A second Dispose does nothing; disposed is set before Close so that late WebView2 events
        // return early.
        if (disposed) return;
        disposed = true;
        webView.Close();
    }
}
