/*
 * Starts the app with at most one instance per mode, picks the theme from command-line flags, and
 * appends lifecycle events as JSON lines to a log file. OnLaunched reads the mode flags, claims a
 * named mutex, works out the validation folder and log path, hooks exception and exit handlers,
 * then opens MainWindow. RecordLifecycle is the shared sink for these hooks and the internal
 * Record methods, and it writes nothing until OnLaunched sets lifecyclePath.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.UI.Xaml;

namespace PageBridge.Windows;

public partial class App : Application
{
    private Window? window;
    private Mutex? singleInstance;
    private string? lifecyclePath;
    private bool readerValidation;

    /// <summary>
    /// Produces kinds such as startup-update-{state}; having no exception, these are written only
    /// in reader validation mode.
    /// </summary>
    internal void RecordUpdateCheck(string state) => RecordLifecycle($"startup-update-{state}");
    internal void RecordUiException(Exception error) => RecordLifecycle("ui-operation-failed", error);

    /// <summary>
    /// Appends one JSON object per line; any serialization or file failure is swallowed, so logging
    /// never throws into the caller.
    /// </summary>
    private void RecordLifecycle(string kind, Exception? error = null)
    {
        // && binds tighter than ||, so outside reader validation only records carrying an
        // exception are written.
        if (lifecyclePath is null || !readerValidation && error is null) return;
        try
        {
            var entry = new
            {
                timestamp = DateTimeOffset.UtcNow,
                process_id = Environment.ProcessId,
                kind,
                app_version = AppVersion.Display,
                os_version = Environment.OSVersion.Version.ToString(),
                exception_type = error?.GetType().FullName,
                exception_hresult = error?.HResult,
                stack_trace = error?.StackTrace,
                exit_code = kind == "process-exit" ? Environment.ExitCode : (int?)null
            };
            // Handlers can fire on different threads, so appends are serialized on lifecycleLock.
            lock (lifecycleLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lifecyclePath)!);
                File.AppendAllText(lifecyclePath, System.Text.Json.JsonSerializer.Serialize(entry) + "\n");
            }
        }
        catch { }
    }

    private readonly object lifecycleLock = new();

    public App()
    {
        var args = Environment.GetCommandLineArgs();
        // --dark wins when both flags are given; the theme is set before InitializeComponent loads
        // the XAML.
        if (args.Contains("--dark", StringComparer.Ordinal)) RequestedTheme = ApplicationTheme.Dark;
        else if (args.Contains("--light", StringComparer.Ordinal)) RequestedTheme = ApplicationTheme.Light;
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var commandLine = Environment.GetCommandLineArgs();
        readerValidation = commandLine.Contains("--reader-validation", StringComparer.Ordinal);
        var mutexName = "Local\\PageBridge.Windows.Preview" +
            (readerValidation ? ".ReaderValidation" : "");
        // The reader validation mutex has its own name, so it can run beside a normal instance; a
        // second launch in the same mode exits at once.
        singleInstance = new Mutex(initiallyOwned: true, mutexName, out var created);
        if (!created) { Exit(); return; }
        var validationFolder = readerValidation
            ? "PageBridge-WindowsReaderValidation"
            : commandLine.Contains("--ui-validation", StringComparer.Ordinal)
                ? "PageBridge-WindowsUIValidation"
                : null;
        var validationRoot = validationFolder is null ? null : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            validationFolder);
        lifecyclePath = readerValidation
            ? Path.Combine(validationRoot!, $"qa-lifecycle-{Environment.ProcessId}.ndjson")
            : Path.Combine(validationRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PageBridge"), "logs", "ui-errors.ndjson");
        RecordLifecycle("launch");
        UnhandledException += (_, eventArgs) => RecordLifecycle("xaml-unhandled", eventArgs.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) => RecordLifecycle("domain-unhandled", eventArgs.ExceptionObject as Exception);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RecordLifecycle("process-exit");
        window = new MainWindow(validationRoot);
        if (readerValidation) window.Closed += (_, _) => RecordLifecycle("window-closed");
        window.Activate();
        RecordLifecycle("activated");
    }
}
