/*
 * Each test builds a fresh engine layout in its own temporary root, points PAGEBRIDGE_ROOT at it
 * and talks to the engine through a BackendClient whose data folder is root/data. CallAsync sends
 * a method name with a JSON object and returns JSON; TranslateAsync streams events to a callback
 * and then returns the finished document. Library tests first import the sample PDF and save a
 * model profile to use as the translation service. PAGEBRIDGE_ROOT and PAGEBRIDGE_UPDATE_FEED are
 * process-wide, so each test sets them before it creates its client; xUnit runs the tests of one
 * class one after another by default.
 */
using System.Text.Json.Nodes;
using PageBridge.Windows;
using Xunit;

namespace PageBridge.Windows.Tests;

// Runs BackendClient against the engine stand-in (stubs/desktop/bridge.py) with Debian's python3 and PyMuPDF,
// laid out as BackendClient.LocateRuntime looks for it under PAGEBRIDGE_ROOT.
public class BackendClientTests : IDisposable
{
    /// <summary>
    /// Resolved once per run by walking up from the test binaries.
    /// </summary>
    private static readonly string Repository = FindRepository();
    private static readonly string Sample = Path.Combine(Repository, "demos", "pdfs", "PageBridge Sample.pdf");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("pagebridge-").FullName;

    private static string FindRepository()
    {
        // Climbs until a folder holds stubs/desktop/bridge.py; if the filesystem root is reached
        // first, Parent is null and the loop throws.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "desktop", "bridge.py"))) directory = directory.Parent!;
        return directory.FullName;
    }

    private BackendClient Engine(string? script = null)
    {
        // Recreates the engine/.venv/Scripts/python.exe layout, here as a symbolic link to the
        // system python3.
        var scripts = Directory.CreateDirectory(Path.Combine(root, "engine", ".venv", "Scripts")).FullName;
        var desktop = Directory.CreateDirectory(Path.Combine(root, "desktop")).FullName;
        File.CreateSymbolicLink(Path.Combine(scripts, "python.exe"), "/usr/bin/python3");
        if (script is null) File.CreateSymbolicLink(Path.Combine(desktop, "bridge.py"), Path.Combine(Repository, "stubs", "desktop", "bridge.py"));
        else File.WriteAllText(Path.Combine(desktop, "bridge.py"), script);
        // Must be set before the client is constructed.
        Environment.SetEnvironmentVariable("PAGEBRIDGE_ROOT", root);
        return new BackendClient(Path.Combine(root, "data"));
    }

    public void Dispose() => Directory.Delete(root, true);

    private static async Task<(BackendClient Client, string Id, string Service)> LibraryAsync(BackendClient client)
    {
        // import returns the document record, and its id keys every later call.
        var id = (string)(await client.CallAsync("import", new JsonObject { ["path"] = Sample }))!["id"]!;
        // An empty profile_id creates a new profile; the reply's active_id is used as the
        // translation service.
        var profiles = await client.CallAsync("profile_save", new JsonObject { ["profile_id"] = "", ["name"] = "本机", ["model"] = "stand-in", ["base_url"] = "http://127.0.0.1:9" });
        return (client, id, (string)profiles!["active_id"]!);
    }

    [Fact]
    public async Task LocalSessionServesOverlappingLibraryCalls()
    {
        using var client = Engine();
        var (_, id, _) = await LibraryAsync(client);
        // Three render calls are started without awaiting, and list is issued while they are in
        // flight, so one session must answer overlapping requests.
        var calls = Enumerable.Range(0, 3).Select(page => client.CallAsync("render", new JsonObject { ["document_id"] = id, ["page"] = page, ["width"] = 240 })).ToList();
        var documents = (JsonArray)(await client.CallAsync("list"))!;
        foreach (var render in await Task.WhenAll(calls)) Assert.True(File.Exists((string)render!["path"]!));
        // The sample document has three pages.
        Assert.Equal(3, (int)documents.Single(d => (string)d!["id"]! == id)!["page_count"]!);
        Assert.IsType<JsonArray>(await client.CallAsync("folders"));
    }

    [Fact]
    public async Task TranslationJobReportsProgressThenTheDocument()
    {
        using var client = Engine();
        var (_, id, service) = await LibraryAsync(client);
        var progress = new List<double>();
        var glossary = (string)(await client.CallAsync("glossary_create", new JsonObject { ["name"] = "新术语表" }))!["id"]!;
        // The glossary repeats a source with a later target and adds a tab-separated pair; the
        // assertion below shows that the later "servo drive" target and the tab form are both
        // applied.
        await client.CallAsync("glossary_update", new JsonObject { ["glossary_id"] = glossary, ["text"] = "servo drive = 伺服\nservo drive = 伺服驱动\ncontrol loop\t控制回路" });
        // "1-2" is the page range; the callback records every progress value it receives.
        var document = await client.TranslateAsync(id, service, "en", "zh", "1-2", evt =>
        {
            if (evt["progress"] is JsonValue value) progress.Add((double)value);
            return Task.CompletedTask;
        }, glossaryIds: [glossary]);
        Assert.Equal("completed", (string)document["status"]!);
        Assert.NotEmpty(progress);
        var page = await client.CallAsync("reading_page", new JsonObject { ["document_id"] = id, ["page"] = 0 });
        Assert.Contains(page!["blocks"]!.AsArray(), block => ((string)block!["translatedText"]!).Contains("伺服驱动 or 控制回路"));
    }

    [Fact]
    public async Task CancelledJobEndsAsCancelled()
    {
        using var client = Engine();
        var (_, id, service) = await LibraryAsync(client);
        using var cancellation = new CancellationTokenSource();
        // The first cancellation fires on the first event, before any progress, and the call must
        // end in OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.TranslateAsync(id, service, "en", "zh", "", evt =>
        {
            cancellation.Cancel();
            return Task.CompletedTask;
        }, cancellation.Token));
        // A cancelled job does not block the next one: a full run still completes.
        Assert.Equal("completed", (string)(await client.TranslateAsync(id, service, "en", "zh", "", _ => Task.CompletedTask))["status"]!);
        using var again = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.TranslateAsync(id, service, "en", "zh", "", evt =>
        {
            // This cancellation waits for progress above zero; the check that follows shows the
            // page at index 2 is still reported as translated after the cancelled run.
            if ((double?)evt["progress"] > 0) again.Cancel();
            return Task.CompletedTask;
        }, again.Token));
        Assert.Equal("translated", (string)(await client.CallAsync("reading_page", new JsonObject { ["document_id"] = id, ["page"] = 2 }))!["page_status"]!);
    }

    [Fact]
    public async Task AnnotationStepsUndoAndRedoThroughTheEngine()
    {
        using var client = Engine();
        var (_, id, _) = await LibraryAsync(client);
        var text = (await client.CallAsync("page_text", new JsonObject { ["document_id"] = id, ["page"] = 0 }))!;
        var hash = (string)text["source_sha256"]!;
        // The page_text tokens are grouped by line number and concatenated, which rebuilds the
        // sample's first lines of text.
        Assert.Contains("PageBridge keeps a library of PDF documents on this computer.\nOpen a document", string.Join("\n", text["tokens"]!.AsArray()
            .GroupBy(t => (int)t!["line"]!).Select(line => string.Concat(line.Select(t => (string)t!["text"]!)))));
        var saved = await client.CallAsync("save_annotation", new JsonObject { ["document_id"] = id, ["source_sha256"] = hash,
            ["annotation"] = new JsonObject { ["kind"] = "bookmark", ["page"] = 1, ["regions"] = new JsonArray(), ["note"] = "", ["selected_text"] = "" } });
        // DeepClone detaches the saved annotation from the response tree so that it can be placed
        // in new requests.
        var step = new AnnotationStep(null, (JsonObject)saved!["annotations"]![0]!.DeepClone());
        // Undo swaps the states: After becomes before and Before becomes after, so an added
        // bookmark is undone by a delete.
        var (undo, undoRequest) = AnnotationStep.Request(id, hash, step.After, step.Before);
        Assert.Empty((await client.CallAsync(undo, undoRequest))!["annotations"]!.AsArray());
        var (redo, redoRequest) = AnnotationStep.Request(id, hash, step.Before, step.After);
        Assert.Equal((string)step.After!["id"]!, (string)(await client.CallAsync(redo, redoRequest))!["annotations"]![0]!["id"]!);
        // A source hash that does not match the document makes the engine refuse the change with
        // the refresh message.
        var stale = AnnotationStep.Request(id, new string('0', 64), step.After, null);
        Assert.Equal("文档已被刷新或替换，请重新打开后再问。", (await Assert.ThrowsAsync<BackendException>(() => client.CallAsync(stale.Method, stale.Request))).Message);
    }

    [Fact]
    public async Task EngineErrorsBecomeBackendExceptions()
    {
        using var client = Engine();
        // A fresh GUID names no document in the library.
        var missing = new JsonObject { ["document_id"] = Guid.NewGuid().ToString() };
        var local = await Assert.ThrowsAsync<BackendException>(() => client.CallAsync("annotations", missing));
        Assert.Equal("当前文档记录无效或无法再读取。", local.Message);
        await Assert.ThrowsAsync<BackendException>(() => client.CallAsync("ask", new JsonObject { ["document_id"] = missing["document_id"]!.DeepClone(), ["question"] = "什么？" }));
        // 70,000 characters of 'x' exceed 64 KB (65,536 bytes), so the call is refused before any
        // document lookup.
        var large = await Assert.ThrowsAsync<BackendException>(() => client.CallAsync("ask", new JsonObject { ["question"] = new string('x', 70000) }));
        Assert.StartsWith("本次输入超过 64 KB", large.Message);
    }

    [Fact]
    public async Task UpdateSnapshotsReadAsWholePercents()
    {
        // 100,000 zero bytes; the feed lists their size and SHA-256 hex so the download can be
        // checked against them.
        var installer = new byte[100000];
        File.WriteAllBytes(Path.Combine(root, "setup.exe"), installer);
        File.WriteAllText(Path.Combine(root, "feed.json"), new JsonObject { ["version"] = "2.0", ["build"] = 2, ["bytes"] = installer.Length,
            ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(installer)), ["installer"] = "setup.exe" }.ToJsonString());
        Environment.SetEnvironmentVariable("PAGEBRIDGE_UPDATE_FEED", Path.Combine(root, "feed.json"));
        using var client = Engine();
        await client.CallAsync("update_check");
        // Polls update_snapshot until progress reaches 100 or the phase is no longer downloading;
        // progress is read as a whole percent.
        var snapshot = await client.CallAsync("update_download");
        while ((int?)snapshot!["progress"] < 100 && (string)snapshot["phase"]! == "downloading") snapshot = await client.CallAsync("update_snapshot");
        Assert.Equal(("downloaded", 100), ((string)snapshot["phase"]!, (int?)snapshot["progress"]));
    }

    /// <summary>
    /// Engine script that breaks the protocol: any request with a requestId gets a reply for
    /// another id, and a job gets events by mode (a repeated sequence number, a changed job id,
    /// progress 1.5, or no result); the script exits after its first job.
    /// </summary>
    private const string Misbehaving = """
        import json, sys, uuid
        for line in sys.stdin:
            request = json.loads(line)
            if "requestId" in request:
                print(json.dumps({"protocolVersion": 1, "requestId": "another", "ok": True, "result": {}}), flush=True)
                continue
            mode, job, attempt = request.get("mode"), str(uuid.uuid4()), str(uuid.uuid4())
            def emit(sequence, kind, **fields):
                print(json.dumps({"protocolVersion": 1, "jobId": job, "attemptId": attempt, "sequence": sequence, "type": kind, **fields}), flush=True)
            emit(1, "ready")
            if mode == "sequence": emit(1, "progress")
            if mode == "identity": job = str(uuid.uuid4()); emit(2, "progress")
            if mode == "progress": emit(2, "progress", progress=1.5)
            if mode != "silent": emit(3, "result")
            break
        """;

    [Fact]
    public async Task ProtocolViolationsAreRefused()
    {
        using var client = Engine(Misbehaving);
        // Each ask mode maps to the message the client must raise; the sequence and identity
        // faults share one message.
        foreach (var (mode, message) in new[] { ("sequence", "问答消息身份、顺序或格式无效，结果未被确认。"), ("identity", "问答消息身份、顺序或格式无效，结果未被确认。"),
            ("progress", "问答进度值无效。"), ("silent", "问答进程已结束，但没有返回完整结果。") })
            Assert.Equal(message, (await Assert.ThrowsAsync<BackendException>(() => client.CallAsync("ask", new JsonObject { ["mode"] = mode }))).Message);
        // list is a request-response call, and the reply carries the wrong requestId, so it is
        // refused.
        Assert.Equal("本地文档响应身份或格式无效。", (await Assert.ThrowsAsync<BackendException>(() => client.CallAsync("list"))).Message);
    }
}
