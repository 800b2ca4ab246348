/*
 * Unit tests for rules that need no window: page range parsing, page scroll geometry, glossary
 * conflicts, size text, the update preference file, and DOI and address checks.
 */
using PageBridge.Windows;
using Xunit;

namespace PageBridge.Windows.Tests;

public class RuleTests
{
    [Fact]
    public void PageRangesMustAscendWithoutOverlap()
    {
        // A single number such as "8" becomes a range whose first and last page are both 8.
        Assert.Equal([(1, 5), (8, 8), (12, 16)], ReaderController.ValidRanges("1-5, 8, 12-16"));
        // "5-7" starts on the previous range's last page, which counts as overlap.
        Assert.Null(ReaderController.ValidRanges("1-5, 5-7"));
        Assert.Null(ReaderController.ValidRanges("8, 3"));
        Assert.Null(ReaderController.ValidRanges("5-2"));
        Assert.Null(ReaderController.ValidRanges("0-2"));
        // Three bounds are refused; an empty string splits into one empty part that does not
        // parse.
        Assert.Null(ReaderController.ValidRanges("1-2-3"));
        Assert.Null(ReaderController.ValidRanges("a, 2"));
        Assert.Null(ReaderController.ValidRanges(""));
    }

    [Fact]
    public void ReadingPositionRoundTripsThroughPageGeometry()
    {
        double[] heights = [800, 600, 800];
        // With both spacings at 16, the offsets are 16, then 16+800+16=832, then 832+600+16=1448.
        var offsets = PageScrollGeometry.Offsets(heights, 16, 16);
        Assert.Equal([16, 832, 1448], offsets);
        // Converting page 1 at half its height to an offset and back returns the same position.
        Assert.Equal((1, 0.5), PageScrollGeometry.Locate(PageScrollGeometry.Offset(1, 0.5, offsets, heights), offsets, heights));
        // 831.5 lies in the gap between page 0's end at 816 and page 1's top at 832, and reads as
        // page 1 at fraction 0.
        Assert.Equal((1, 0), PageScrollGeometry.Locate(831.5, offsets, heights));
        Assert.Equal((0, 0), PageScrollGeometry.Locate(0, offsets, heights));
        // Positions past the end clamp to the last page at fraction 1; offset 0 reads as page 0 at
        // fraction 0.
        Assert.Equal((2, 1), PageScrollGeometry.Locate(99999, offsets, heights));
    }

    [Fact]
    public void GlossaryConflictsNameSourcesWithDifferentTargets()
    {
        var text = "# comment\nservo drive = 伺服驱动器\nCPU = 处理器\nServo Drive = 伺服驱动\ncpu\t处理器\nPLC\nPLC = 可编程控制器";
        // Sources are compared ignoring case and reported in the spelling of the later line; CPU
        // and cpu share a target and do not conflict, while a bare "PLC" followed by "PLC = …"
        // does.
        Assert.Equal(["Servo Drive", "PLC"], MainWindow.GlossaryConflicts(text));
        // Identical repeats and comment lines are not conflicts, and CRLF line ends are accepted.
        Assert.Empty(MainWindow.GlossaryConflicts("a = b\r\na = b\n# a = c"));
    }

    [Fact]
    public void BytesReadAsSizes()
    {
        Assert.Equal("未知大小", MainWindow.Bytes(null));
        Assert.Equal("512 B", MainWindow.Bytes(512));
        // 1536 / 1024 = 1.5 KB.
        Assert.Equal("1.5 KB", MainWindow.Bytes(1536));
        // Whole values drop the decimal part.
        Assert.Equal("20 MB", MainWindow.Bytes(20 * 1048576L));
        Assert.Equal("2 GB", MainWindow.Bytes(2 * 1073741824L));
    }

    [Fact]
    public void UpdateChecksDefaultOnAndRememberTheChoice()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // A missing file defaults to true, and so does an unreadable file.
        Assert.True(UpdatePreferences.AutomaticallyCheck(root));
        UpdatePreferences.SetAutomaticallyCheck(root, false);
        Assert.False(UpdatePreferences.AutomaticallyCheck(root));
        File.WriteAllText(Path.Combine(root, "update-preferences.json"), "{broken");
        Assert.True(UpdatePreferences.AutomaticallyCheck(root));
    }

    [Fact]
    public void DoiFormsAreNormalisedOrRefused()
    {
        // Spaces and the "doi:" prefix are stripped and the DOI is lowercased.
        Assert.Equal("10.1371/journal.pcbi.1003833", LiteratureAddress.DOI(" doi:10.1371/JOURNAL.pcbi.1003833 "));
        Assert.Equal("10.1000/xyz", LiteratureAddress.DOI("https://dx.doi.org/10.1000/xyz"));
        // A link with user info, a two-digit registrant and a host other than the DOI resolver all
        // give null.
        Assert.Null(LiteratureAddress.DOI("https://user@doi.org/10.1000/xyz"));
        Assert.Null(LiteratureAddress.DOI("10.12/short-prefix"));
        Assert.Null(LiteratureAddress.DOI("https://example.org/10.1000/xyz"));
    }

    [Fact]
    public void OnlyPublicHttpsAddressesAreFollowed()
    {
        Assert.NotNull(LiteratureAddress.PublicURL("https://sci-hub.ru/page"));
        foreach (var refused in new[] { "http://sci-hub.ru", "https://user:pw@sci-hub.ru", "https://sci-hub.ru:8443",
            "https://127.0.0.1/x", "https://[::1]/x", "https://printer.local", "https://intranet", "https://site.test" })
            Assert.Null(LiteratureAddress.PublicURL(refused));
        // The DOI is lowercased, '#' is escaped as %23, and the result is appended to the base
        // address.
        Assert.Equal("https://sci-hub.ru/10.1000/xy%231", LiteratureAddress.ArticleURL("https://sci-hub.ru/", "10.1000/XY#1")?.AbsoluteUri);
        // Path traversal, a base with a query and a non-DOI all give null.
        Assert.Null(LiteratureAddress.ArticleURL("https://sci-hub.ru/mirror/", "10.1000/../../x"));
        Assert.Null(LiteratureAddress.ArticleURL("https://sci-hub.ru/?q=1", "10.1000/xyz"));
        Assert.Null(LiteratureAddress.ArticleURL("https://sci-hub.ru", "not a doi"));
    }
}
