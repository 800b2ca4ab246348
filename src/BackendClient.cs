/*
 * Runs the desktop's Python bridge script as child processes and talks to them in
 * newline-delimited UTF-8 JSON. Most actions go through CallAsync to one long-lived local session,
 * one request at a time, and each reply must carry protocol version 1 and the fresh request id
 * sent with it. That session is replaced when its process has exited, when it breaks the wire
 * format, or when it reports engine capacity. Translate, export, term, ask and literature-open
 * jobs each start their own process, one job at a time, and every streamed event is checked for
 * order and identity before the caller's callback sees it. Requests are capped at 64 KB and reply
 * lines at 1 MiB.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;

namespace PageBridge.Windows;

/// <summary>
/// Communicates with the Python engine through the same private UTF-8 JSON-lines protocol used by the
/// packaged desktop resource. A persistent session serves compact document actions and is recycled when
/// it exceeds the engine's bounded reader; long-running jobs retain their dedicated workers.
/// </summary>
public sealed partial class BackendClient : IDisposable
{
    /// <summary>
    /// Counts the trailing newline too, so the serialized JSON itself may use at most 65,535 bytes.
    /// </summary>
    private const int MaximumRequestBytes = 64 * 1024;
    // All fields intentionally use UTF8Encoding(false, true) rather than Encoding.UTF8: .NET's preamble-
    // emitting singleton writes a leading U+FEFF when handed to StreamWriter, which breaks bridge.py.
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static readonly JsonSerializerOptions RequestJson = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };
    /// <summary>
    /// Upper bound on one reply line from the engine, enforced by BoundedLines before any bytes are
    /// appended.
    /// </summary>
    private const int MaximumLineBytes = 1024 * 1024;
    private readonly SemaphoreSlim rpcGate = new(1, 1);
    /// <summary>
    /// Serializes CallLocalAsync so only one request is ever in flight on the shared session's
    /// stdin/stdout pair.
    /// </summary>
    private readonly SemaphoreSlim localRpcGate = new(1, 1);
    /// <summary>
    /// Held for the whole life of a job; RunJobAsync tries it without waiting, so a second job
    /// fails at once rather than queueing.
    /// </summary>
    private readonly SemaphoreSlim jobGate = new(1, 1);
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Shared session, replaced or cleared only while localRpcGate is held, and cleared by Dispose.
    /// </summary>
    private LocalSession? localSession;
    /// <summary>
    /// Nonzero once Dispose has run; swapped with Interlocked so a second Dispose call returns
    /// early.
    /// </summary>
    private int disposed;

    public string DataRoot { get; }

    public BackendClient(string? dataRoot = null)
    {
        // Resolved to an absolute path once, then copied into every request as "dataRoot".
        DataRoot = Path.GetFullPath(dataRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PageBridge"));
    }

    public async Task<JsonNode?> CallAsync(
        string action,
        JsonObject? args = null,
        CancellationToken cancellationToken = default,
        Func<JsonObject, Task>? onEvent = null)
    {
        // Compact document actions share the persistent local session so save, history and init do
        // not pay a process start per call.
        switch (action)
        {
            // Every name in this list is also sent to the local session by the check below; the
            // list spells out the common document actions.
            case "init":
            case "init_or_create":
            case "history":
            case "search_sources":
            case "document_hits":
            case "next_scan_cursor":
            case "save_coordinates":
            case "save_note":
            case "save":
            case "autosave":
            case "load":
            case "load_chat":
            case "save_chat":
            case "close":
            case "reveal_path":
                return await CallLocalAsync(action, args, cancellationToken).ConfigureAwait(false);
        }
        // Only long jobs keep dedicated workers; every other UI action is compact.
        if (action is not ("translate" or "export_reading" or "suggest_terms" or "glossary_suggest_terms" or "ask" or "literature_open"))
            return await CallLocalAsync(action, args, cancellationToken).ConfigureAwait(false);

        // Long jobs get a fresh request object, with a deep copy of each argument, so the caller's
        // JsonObject is neither reparented nor changed by the request ids added later.
        JsonObject request = new() { ["action"] = action, ["dataRoot"] = DataRoot };
        if (args is not null) foreach (var pair in args) request[pair.Key] = pair.Value?.DeepClone();
        // The label only appears in the job's error messages; without an onEvent callback,
        // progress events are dropped.
        return await RunJobAsync(request, action == "ask" ? "问答" : "本地操作", onEvent ?? (_ => Task.CompletedTask), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Only the first caller gets past this exchange, so the token is cancelled and the session
        // disposed once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        shutdown.Cancel();
        Interlocked.Exchange(ref localSession, null)?.Dispose();
    }

    /// <summary>
    /// Sends one action over the shared session and returns a copy of its "result", starting or
    /// restarting the engine process as needed.
    /// </summary>
    async Task<JsonNode?> CallLocalAsync(string action, JsonObject? args, CancellationToken cancellationToken)
    {
        // Overlapping reader calls (render pump, text layer, reading saves) wait their turn.
        if (!await localRpcGate.WaitAsync(TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false))
        {
            throw new BackendException("本地正文操作正忙，请稍后再试。");
        }
        try
        {
            // A second pass exists only for "engine_capacity": the exhausted session is dropped
            // and the same action is retried once on a fresh process.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                LocalSession? session = localSession;
                // A null, disposed or exited session is replaced before use; disposing an already
                // disposed session is a no-op.
                if (session is not { IsAlive: true })
                {
                    session?.Dispose();
                    session = new LocalSession(StartBridge());
                    localSession = session;
                }
                // Rebuilt on each attempt because ExchangeAsync writes protocolVersion and
                // requestId into the object it is given.
                JsonObject request = new() { ["action"] = action, ["dataRoot"] = DataRoot };
                if (args is not null) foreach (var pair in args) request[pair.Key] = pair.Value?.DeepClone();
                JsonObject envelope = await ExchangeAsync(session, request, cancellationToken).ConfigureAwait(false);
                // ExchangeAsync has already rejected envelopes whose "ok" is not a boolean, so
                // success here is the engine's actual verdict.
                TryBoolean(envelope["ok"], out bool success);
                if (!success)
                {
                    string code = StringValue(envelope["error"]?["code"]) ?? "";
                    string message = StringValue(envelope["error"]?["message"]) ?? "";
                    // An ignored empty search is not an error to the UI: it gets a well-formed
                    // empty result that echoes the request's query, scope, highlightLimit and mode
                    // ("page" if absent), with no matches, no further cursor and zero coverage.
                    if (code == "void_query_ignored")
                    {
                        JsonObject empty = new();
                        empty["query"] = request["query"]?.DeepClone();
                        empty["scope"] = request["scope"]?.DeepClone();
                        empty["highlightLimit"] = request["highlightLimit"]?.DeepClone();
                        empty["matches"] = new JsonArray();
                        empty["highlights"] = new JsonArray();
                        empty["mode"] = StringValue(request["mode"]) ?? "page";
                        empty["nextCursor"] = null;
                        empty["hasMore"] = false;
                        empty["lowConfidenceCount"] = 0;
                        empty["coverage"] = new JsonObject { ["state"] = "ready", ["pages"] = 0, ["total"] = 0, ["percent"] = 0 };
                        return empty;
                    }
                    if (code == "engine_capacity")
                    {
                        // Only clears the field if no other path has already replaced it, then
                        // kills this process so the next pass starts a new one.
                        if (ReferenceEquals(localSession, session)) localSession = null;
                        session.Dispose();
                        continue;
                    }
                    // Known error codes map to fixed user-facing messages; any other code uses the
                    // engine's message, or a generic one when that is blank.
                    throw new BackendException(code switch
                    {
                        "document_changed" => "文档已被刷新或替换，请重新打开后再问。",
                        "invalid_history" => "重放历史范围无效或无法读取。",
                        "invalid_document" => "当前文档记录无效或无法再读取。",
                        "server_busy" => "本地文档操作正忙，请稍后重试。",
                        "payload_too_large" => "本次输入超过大小限制，请缩短问题或选择范围。",
                        _ => string.IsNullOrWhiteSpace(message) ? "本地文档操作失败。" : message
                    });
                }
                return envelope["result"]?.DeepClone();
            }
            // Reached only after both attempts reported engine capacity.
            throw new BackendException("本地会话容量被重复耗尽；请关闭当前文档后再打开下一份。");
        }
        catch (Exception error) when (error is IOException or JsonException or DecoderFallbackException)
        {
            // A stream, JSON or UTF-8 failure leaves the session's byte stream in an unknown
            // position, so it is discarded and the next call starts a new process.
            LocalSession? broken = localSession;
            localSession = null;
            broken?.Dispose();
            throw new BackendException("本地引擎响应无效，请稍后重试。");
        }
        finally
        {
            localRpcGate.Release();
        }
    }

    /// <summary>
    /// Writes one request line to the session and reads exactly one reply line, then checks that
    /// the reply belongs to this request.
    /// </summary>
    static async Task<JsonObject> ExchangeAsync(
        LocalSession session, JsonObject request, CancellationToken token)
    {
        // A fresh GUID per exchange lets a stray or late reply be told apart from the answer to
        // this request.
        string requestId = Guid.NewGuid().ToString();
        request["protocolVersion"] = 1;
        request["requestId"] = requestId;
        byte[] payload = EncodeRequest(request);
        using CancellationTokenRegistration registration = token.Register(session.Dispose);
        try
        {
            token.ThrowIfCancellationRequested();
            await session.Process.StandardInput.BaseStream.WriteAsync(payload, token).ConfigureAwait(false);
            await session.Process.StandardInput.BaseStream.FlushAsync(token).ConfigureAwait(false);
            string? text = await session.Reader.ReadAsync(token).ConfigureAwait(false);
            JsonObject envelope = ParseObject(text);
            // The reply must state protocol version 1 as an integer, echo this request id and
            // carry a boolean "ok"; anything else raises a BackendException.
            if (!TryInteger(envelope["protocolVersion"], out var version)
                || version != 1 || StringValue(envelope["requestId"]) != requestId
                || !TryBoolean(envelope["ok"], out _))
            {
                throw new BackendException("本地文档响应身份或格式无效。");
            }
            return envelope;
        }
        finally
        {
            // Zeroes the encoded request bytes whether the exchange succeeded or threw.
            Array.Clear(payload);
        }
    }

    /// <summary>
    /// Runs a translation job and returns a copy of the saved document record it reports.
    /// </summary>
    public async Task<JsonObject> TranslateAsync(
        string documentId, string serviceId,
        string sourceLang, string targetLang, string pages,
        Func<JsonObject, Task> onEvent, CancellationToken cancellationToken = default,
        IReadOnlyList<string>? retryBlockIds = null,
        IReadOnlyList<string>? glossaryIds = null,
        IReadOnlyList<string>? retryTerms = null,
        bool append = false, bool translateTables = true)
    {
        // Optional inputs are sent as JSON null: blank page ranges, missing id lists, and "append"
        // unless it is true.
        JsonObject request = new()
        {
            ["action"] = "translate",
            ["dataRoot"] = DataRoot,
            ["document_id"] = documentId,
            ["service_id"] = serviceId,
            ["sourceLanguage"] = sourceLang,
            ["targetLanguage"] = targetLang,
            ["translateTables"] = translateTables,
            ["pages"] = string.IsNullOrWhiteSpace(pages) ? null : pages,
            ["glossary_ids"] = glossaryIds == null ? null : new JsonArray(glossaryIds.Select(id => JsonValue.Create(id)).ToArray()),
            ["retry_terms"] = retryTerms == null ? null : new JsonArray(retryTerms.Select(t => JsonValue.Create(t)).ToArray()),
            ["append"] = append ? true : null,
            ["retryBlockIds"] = retryBlockIds == null
                ? null : new JsonArray(retryBlockIds.Select(id => JsonValue.Create(id)).ToArray())
        };
        JsonObject result = await RunJobAsync(request, "翻译", onEvent, cancellationToken).ConfigureAwait(false);
        // The job only counts as done if the returned document has the requested id and status
        // "completed" or "partial"; any other status, or a missing document, raises an error.
        if (result["document"] is not JsonObject document || StringValue(document["id"]) != documentId ||
            StringValue(document["status"]) is not ("completed" or "partial"))
        {
            throw new BackendException("翻译结果身份或保存状态无效。");
        }
        return (JsonObject)document.DeepClone();
    }

    /// <summary>
    /// Runs an export job; the result is returned as-is once it names a non-empty output path.
    /// </summary>
    public async Task<JsonObject> ExportReadingAsync(
        string documentId, string kind, string destination,
        Func<JsonObject, Task> onEvent, CancellationToken cancellationToken = default)
    {
        JsonObject request = new()
        {
            ["action"] = "export_reading",
            ["dataRoot"] = DataRoot,
            ["document_id"] = documentId,
            ["kind"] = kind,
            ["destination"] = destination
        };
        JsonObject result = await RunJobAsync(request, "导出", onEvent, cancellationToken).ConfigureAwait(false);
        string? outputPath = StringValue(result["outputPath"]);
        if (outputPath is not { Length: > 0 })
        {
            throw new BackendException("导出结果无效，请检查保存位置后重试。");
        }
        return result;
    }

    /// <summary>
    /// Runs term extraction and returns a copy of the "terms" array, or an empty array when the
    /// result has none.
    /// </summary>
    public async Task<JsonArray> SuggestTermsAsync(
        string documentId, string serviceId, string glossaryId,
        Func<JsonObject, Task> onEvent, CancellationToken cancellationToken = default)
    {
        JsonObject request = new()
        {
            ["action"] = "suggest_terms",
            ["dataRoot"] = DataRoot,
            ["document_id"] = documentId,
            ["service_id"] = serviceId,
            ["glossary_id"] = glossaryId
        };
        JsonObject result = await RunJobAsync(request, "提取术语", onEvent, cancellationToken).ConfigureAwait(false);
        return result["terms"] is JsonArray terms ? (JsonArray)terms.DeepClone() : [];
    }

    /// <summary>
    /// Starts a dedicated engine process for one long job, sends the request, streams its events to
    /// onEvent and returns the terminal result message.
    /// </summary>
    async Task<JsonObject> RunJobAsync(JsonObject request, string label,
        Func<JsonObject, Task> onEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(onEvent);
        // A zero timeout makes this a try-lock: while another job holds the gate, the call fails
        // immediately.
        if (!await jobGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new BackendException("已有翻译或导出正在进行，请完成或取消后再试。");
        }
        try
        {
            // Encoding before the process starts means an oversized request throws without
            // launching the engine.
            byte[] payload = EncodeRequest(request);
            cancellationToken.ThrowIfCancellationRequested();
            using Process process = StartBridge();
            using CancellationTokenSource lifetime = new();
            // Drains stderr in the background so the engine is not blocked by a full pipe; it
            // stops when lifetime is cancelled or the stream closes.
            Task stderr = DiscardAsync(process.StandardError.BaseStream, lifetime.Token);
            Task<JsonObject>? readTask = null;
            try
            {
                await process.StandardInput.BaseStream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The reader runs on the job's own lifetime token, not the caller's, so it can
                // still consume the engine's answer to a cancel message.
                readTask = ReadJobAsync(process, label, onEvent, lifetime.Token);
                var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                using CancellationTokenRegistration registration = cancellationToken.Register(() => cancelled.TrySetResult());
                // Returns when either the job finishes or the caller cancels, whichever comes
                // first.
                await Task.WhenAny(readTask, cancelled.Task).ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    // Preserve the engine's transactional boundary: request a terminal error and do not
                    // present cancellation as success, even if the worker concurrently reaches completion.
                    using var cancelDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    try
                    {
                        // The cancel line is sent without a request id; the engine is then given
                        // 12 seconds in total to deliver a terminal message.
                        byte[] cancel = Utf8.GetBytes("{\"action\":\"cancel\"}\n");
                        await process.StandardInput.BaseStream.WriteAsync(cancel, cancelDeadline.Token).ConfigureAwait(false);
                        await process.StandardInput.BaseStream.FlushAsync(cancelDeadline.Token).ConfigureAwait(false);
                        await readTask.WaitAsync(cancelDeadline.Token).ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is OperationCanceledException or IOException or BackendException)
                    {
                        // The caller asked us to stop; the finally block kills the process independently,
                        // so unread progress never becomes a successful result.
                    }
                    // Cancellation always ends in OperationCanceledException, even if the read
                    // finished with a result during the grace period.
                    throw new OperationCanceledException(cancellationToken);
                }
                JsonObject terminal = await readTask.ConfigureAwait(false);
                // Catches a cancellation that arrived just after the read finished, so a cancelled
                // call never returns a result.
                cancellationToken.ThrowIfCancellationRequested();
                return terminal;
            }
            catch (Exception error) when (error is IOException or JsonException or DecoderFallbackException)
            {
                // Stream, JSON and UTF-8 failures from reading progress become one user-facing
                // BackendException naming the job.
                throw new BackendException($"无法读取{label}进度，请检查结果后重试。");
            }
            finally
            {
                // Stops the reader and the stderr drain first; StopAsync then kills the process
                // tree and waits up to five seconds for exit.
                lifetime.Cancel();
                await StopAsync(process).ConfigureAwait(false);
                // Any reader failure here has already been reported or superseded, so it is
                // awaited only to make sure the task is finished.
                if (readTask != null) try { await readTask.ConfigureAwait(false); } catch (Exception) { }
                await stderr.ConfigureAwait(false);
                // The process has exited and every read/serialization in this attempt has been awaited.
                // Clear the translation-bearing request buffer even on cancellation or protocol failure.
                Array.Clear(payload);
            }
        }
        finally
        {
            // Released only after the process has been stopped, so a new job cannot start while
            // the old one is still running.
            jobGate.Release();
        }
    }

    /// <summary>
    /// Reads the job's event stream until end of file, checks each message, forwards a copy to
    /// onEvent and returns the single terminal message.
    /// </summary>
    static async Task<JsonObject> ReadJobAsync(Process process, string label,
        Func<JsonObject, Task> onEvent, CancellationToken cancellationToken)
    {
        var reader = new BoundedLines(process.StandardOutput.BaseStream);
        string? job = null, attempt = null;
        int lastSequence = 0;
        JsonObject? terminal = null;
        // A null line means the engine closed stdout at a line boundary; a cut-off line throws
        // inside BoundedLines instead.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            JsonObject message = ParseObject(line);
            string? type = StringValue(message["type"]);
            string? id = StringValue(message["jobId"]), nextAttempt = StringValue(message["attemptId"]);
            // Rejected cases: a version other than 1; a sequence that does not strictly rise (1,
            // 2, 5 passes, but 3 after 5 fails, and the first must exceed 0); job or attempt ids
            // that are not GUIDs or change after the first message; an unknown type; a first
            // message other than ready or error; or anything after a result or error.
            if (!TryInteger(message["protocolVersion"], out int version) || version != 1 ||
                !TryInteger(message["sequence"], out int sequence) || sequence <= lastSequence ||
                !Guid.TryParse(id, out _) || !Guid.TryParse(nextAttempt, out _) ||
                (job != null && (job != id || attempt != nextAttempt)) ||
                type is not ("ready" or "stage" or "progress" or "result" or "error") ||
                job == null && type is not ("ready" or "error") ||
                terminal != null)
            {
                throw new BackendException($"{label}消息身份、顺序或格式无效，结果未被确认。");
            }
            if (message["progress"] is { } progress)
            {
                // When present, progress must be a finite number from 0 to 1, so 0.5 passes but
                // 1.2 or a string fails.
                if (progress is not JsonValue value || !value.TryGetValue(out double percent) ||
                    !double.IsFinite(percent) || percent < 0 || percent > 1)
                {
                    throw new BackendException($"{label}进度值无效。");
                }
            }
            // The first accepted message fixes the job and attempt ids that every later message
            // must repeat.
            job ??= id;
            attempt ??= nextAttempt;
            lastSequence = sequence;
            if (type is "result" or "error") terminal = message;
            // The callback gets its own copy; waiting on it is bounded by the job's lifetime
            // token, so a stalled handler cannot outlive the job.
            await onEvent((JsonObject)message.DeepClone()).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        // Exit is awaited after stdout closes so the exit code can be checked.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // An error message from the engine outranks a nonzero exit code; a result still fails if
        // the process then exits with a nonzero code.
        if (terminal == null) throw new BackendException($"{label}进程已结束，但没有返回完整结果。");
        if (StringValue(terminal["type"]) == "error") throw new BackendException(ErrorMessage(terminal["message"]));
        if (process.ExitCode != 0) throw new BackendException($"{label}进程意外退出，结果未被确认。");
        return (JsonObject)terminal.DeepClone();
    }

    static string SerializeRequest(JsonObject request)
    {
        // Serializes without indentation, then checks the UTF-8 size plus one newline against the
        // 64 KB cap.
        var text = request.ToJsonString(RequestJson);
        if (Utf8.GetByteCount(text) + 1 > MaximumRequestBytes)
        {
            throw new BackendException("本次输入超过 64 KB，请缩短笔记、问题或选文，分段保存后重试。");
        }
        return text;
    }

    /// <summary>
    /// Produces one protocol line: the JSON text followed by a single newline, encoded without a
    /// byte-order mark.
    /// </summary>
    static byte[] EncodeRequest(JsonObject request) => Utf8.GetBytes(SerializeRequest(request) + "\n");

    /// <summary>
    /// Owns the long-lived engine process, its line reader on stdout and a background drain on
    /// stderr.
    /// </summary>
    sealed class LocalSession : IDisposable
    {
        private readonly CancellationTokenSource lifetime = new();
        private int disposed;

        public Process Process { get; }
        public BoundedLines Reader { get; }
        /// <summary>
        /// False once the session is disposed or its process has exited; a process whose state can
        /// no longer be queried also counts as dead.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                if (Volatile.Read(ref disposed) != 0) return false;
                try { return !Process.HasExited; }
                catch (InvalidOperationException) { return false; }
            }
        }

        public LocalSession(Process process)
        {
            Process = process;
            Reader = new BoundedLines(process.StandardOutput.BaseStream);
            // The drain runs until this session's lifetime is cancelled or stderr closes; its task
            // is not awaited.
            _ = DiscardAsync(process.StandardError.BaseStream, lifetime.Token);
        }

        public void Dispose()
        {
            // Idempotent: only the first call kills the process tree and releases the handles, and
            // kill errors from an already exited process are ignored.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lifetime.Cancel();
            try { if (!Process.HasExited) Process.Kill(entireProcessTree: true); } catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
            Process.Dispose();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Splits a byte stream into newline-terminated UTF-8 lines, keeping bytes after a newline for
    /// the next call and enforcing MaximumLineBytes.
    /// </summary>
    sealed class BoundedLines(Stream stream)
    {
        private readonly byte[] buffer = new byte[8192];
        /// <summary>
        /// Unread bytes live in buffer from start up to end; when start equals end, the buffer is
        /// empty.
        /// </summary>
        private int start, end;

        public async Task<string?> ReadAsync(CancellationToken cancellationToken)
        {
            using var line = new MemoryStream();
            while (true)
            {
                if (start == end)
                {
                    start = 0;
                    end = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    // End of stream with no partial line returns null; end of stream inside a line
                    // throws.
                    if (end == 0) return line.Length == 0 ? null : throw new BackendException("后台消息未完整结束。");
                }
                int newline = Array.IndexOf(buffer, (byte)'\n', start, end - start);
                int count = (newline >= 0 ? newline : end) - start;
                // Checked before copying: if 1,048,000 bytes are already held, a further 600-byte
                // chunk pushes the total past 1,048,576 and throws.
                if (line.Length + count > MaximumLineBytes) throw new BackendException("后台消息超过大小限制。");
                line.Write(buffer, start, count);
                start += count;
                if (newline < 0) continue;
                // Consume the delimiter immediately. Returning while it remains in the buffer would strand
                // every already-delivered response behind a later ReadAsync, dead-locking local callers.
                start++;
                // Strips a trailing carriage return so CRLF-terminated lines decode the same as
                // LF-terminated ones.
                return Utf8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
            }
        }
    }

    /// <summary>
    /// Launches the bridge script with all three standard streams redirected, no shell and no
    /// window, and the script's folder as working directory.
    /// </summary>
    static Process StartBridge()
    {
        var (interpreter, script) = LocateRuntime();
        ProcessStartInfo start = new(interpreter)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(script)!,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8
        };
        start.ArgumentList.Add(script);
        // These variables make the Python side read and write UTF-8, matching the encoding used
        // here for both directions.
        start.Environment["PYTHONUTF8"] = "1";
        start.Environment["PYTHONIOENCODING"] = "utf-8";
        // A missing or unlaunchable interpreter surfaces as BackendException rather than
        // Win32Exception.
        try { return Process.Start(start) ?? throw new BackendException("无法启动本地引擎。"); }
        catch (Win32Exception) { throw new BackendException("无法启动本地引擎，请确认引擎已完整安装。"); }
    }

    /// <summary>
    /// Search order: the packaged resources folder, then PAGEBRIDGE_ROOT if set, then each ancestor
    /// of the base directory in turn.
    /// </summary>
    static (string InterpreterPath, string ProtocolScriptPath) LocateRuntime()
    {
        string resource = Path.Combine(AppContext.BaseDirectory, "resources");
        string runtime = Path.Combine(resource, "engine", "runtime", "python.exe");
        string bridge = Path.Combine(resource, "desktop", "bridge.py");
        if (File.Exists(runtime) && File.Exists(bridge)) return (runtime, bridge);

        string? configured = Environment.GetEnvironmentVariable("PAGEBRIDGE_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A set but unusable PAGEBRIDGE_ROOT throws here and does not fall back to searching
            // ancestor folders.
            return SourceRuntime(Path.GetFullPath(configured)) ?? throw new BackendException("PAGEBRIDGE_ROOT 中未找到 Windows 引擎与 desktop/bridge.py。");
        }
        // Walks upward one parent at a time until the drive root, e.g. from …\bin\Debug to …\bin
        // and on, returning the first folder holding both the virtual-environment interpreter and
        // the bridge script.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (SourceRuntime(directory.FullName) is { } found) return found;
        }
        throw new BackendException("未找到私有 Python 引擎，请完整解压安装包；源码运行需先安装 Windows 引擎。");
    }

    static (string, string)? SourceRuntime(string root)
    {
        string python = Path.Combine(root, "engine", ".venv", "Scripts", "python.exe");
        string bridge = Path.Combine(root, "desktop", "bridge.py");
        return File.Exists(python) && File.Exists(bridge) ? (python, bridge) : null;
    }

    /// <summary>
    /// Best-effort stop: failures to kill, an already exited process, or exit taking longer than
    /// five seconds are all ignored.
    /// </summary>
    static async Task StopAsync(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or OperationCanceledException) { }
    }

    /// <summary>
    /// Reads and throws away a stream until end of file, its token is cancelled or the stream
    /// fails.
    /// </summary>
    static async Task DiscardAsync(Stream stream, CancellationToken token)
    {
        var buffer = new byte[8192];
        try { while (await stream.ReadAsync(buffer, token).ConfigureAwait(false) > 0) { } }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException) { }
        finally { Array.Clear(buffer); }
    }

    /// <summary>
    /// Parses one line as a JSON object nested at most 64 levels deep; a null line or a non-object
    /// value throws BackendException, while malformed JSON throws JsonException.
    /// </summary>
    static JsonObject ParseObject(string? line) =>
        line is not null && JsonNode.Parse(line, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) is JsonObject o
            ? o : throw new BackendException("后台没有返回有效的 JSON 消息。");

    /// <summary>
    /// Only JSON strings count; numbers, booleans and missing nodes give null.
    /// </summary>
    static string? StringValue(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    static bool TryInteger(JsonNode? node, out int result)
    {
        result = 0;
        // Only succeeds for a JSON number that fits in int without a fraction, so 1.5 or a quoted
        // "1" is rejected.
        return node is JsonValue value && value.TryGetValue(out result);
    }

    static bool TryBoolean(JsonNode? node, out bool result)
    {
        result = false;
        return node is JsonValue value && value.TryGetValue(out result);
    }

    /// <summary>
    /// Uses the engine's error text when it is a non-blank string, cut to its first 2,000
    /// characters; otherwise a generic message.
    /// </summary>
    static string ErrorMessage(JsonNode? node) => StringValue(node) is { } text && !string.IsNullOrWhiteSpace(text)
        ? text[..Math.Min(text.Length, 2000)] : "无法完成操作，请重试。";
}
