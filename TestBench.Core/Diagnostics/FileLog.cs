using System.Diagnostics;

namespace TestBench.Core.Diagnostics;

/// <summary>
/// Appends human-readable lines to a single log file and flushes after each write.
/// </summary>
public sealed class FileLog : ITestBenchLog, IDisposable
{
    private readonly FileStream _stream;
    private readonly object _gate = new();

    public FileLog(string filePath, LogLevel minimumLevel = LogLevel.Debug)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        FilePath = Path.GetFullPath(filePath);
        MinimumLevel = minimumLevel;

        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileShare.ReadWrite|Delete so other readers and writers can open the file while the
        // app is still running.
        _stream = new FileStream(
            FilePath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>
    /// Opens the day's log file, or falls back to <see cref="NullLog"/> when the drive is full,
    /// read-only, or otherwise unwritable.
    ///
    /// Logging must never be the thing that takes the app down, so callers that can tolerate no
    /// file log use this rather than <see cref="OpenDaily"/>.
    /// </summary>
    public static ITestBenchLog TryOpenDaily(LogLevel minimumLevel = LogLevel.Debug)
    {
        try
        {
            return OpenDaily(minimumLevel);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return NullLog.Instance;
        }
    }

    /// <summary>
    /// Per-day, per-process log file under <see cref="TestBenchPaths.LogsDirectory"/>.
    /// </summary>
    public static FileLog OpenDaily(LogLevel minimumLevel = LogLevel.Debug)
    {
        // The process id in the name keeps two instances started the same day from sharing one
        // file; the date is fixed at open, so a run past midnight keeps writing to the earlier
        // day's file.
        var fileName = $"testbench-{DateTime.Now:yyyy-MM-dd}-{Environment.ProcessId}.log";
        return new FileLog(Path.Combine(TestBenchPaths.LogsDirectory, fileName), minimumLevel);
    }

    public string FilePath { get; }

    public LogLevel MinimumLevel { get; set; }

    /// <summary>
    /// Managed-thread id of the UI thread, when one exists. Null for a headless logger.
    ///
    /// Lines written on that thread are tagged <c>UI:</c> followed by the id; other lines carry the
    /// plain thread id.
    /// </summary>
    public int? UiThreadId { get; set; }

    public void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
        if (level < MinimumLevel)
        {
            return;
        }

        // Local time, millisecond precision, no date; the date lives only in the file name.
        var builder = new System.Text.StringBuilder()
            .Append(DateTime.Now.ToString("HH:mm:ss.fff"))
            .Append(' ')
            .Append(Abbreviate(level))
            .Append(" [").Append(category).Append("] ")
            .Append(message)
            .Append("  (thread=").Append(DescribeThread()).Append(')');

        if (exception is not null)
        {
            builder.AppendLine().Append(exception);
        }

        // Encoding happens outside the lock so the lock covers only the write and flush.
        var bytes = System.Text.Encoding.UTF8.GetBytes(builder.Append(Environment.NewLine).ToString());

        // The lock keeps lines from concurrent threads whole and ordered, and orders writes
        // against Dispose.
        lock (_gate)
        {
            try
            {
                _stream.Write(bytes);
                _stream.Flush();
            }
            catch (IOException)
            {
                // Disk full or file locked away mid-run. Logging is best-effort; never let it
                // turn into the application failure it was meant to describe.
            }
            catch (ObjectDisposedException)
            {
                // Shutdown race: a background worker logged after Dispose. Same rationale.
            }
        }
    }

    public IDisposable BeginOperation(string category, string operation, string? detail = null)
    {
        Write(LogLevel.Info, category, detail is null ? $"> {operation}" : $"> {operation}: {detail}");
        return new Operation(this, category, operation);
    }

    private string DescribeThread()
    {
        var id = Environment.CurrentManagedThreadId;
        // When UiThreadId is null the comparison is false, so every line carries the plain id.
        return id == UiThreadId ? $"UI:{id}" : id.ToString();
    }

    private static string Abbreviate(LogLevel level) => level switch
    {
        LogLevel.Debug => "DBG",
        LogLevel.Info => "INF",
        LogLevel.Warning => "WRN",
        _ => "ERR"
    };

    public void Dispose()
    {
        lock (_gate)
        {
            _stream.Dispose();
        }
    }

    private sealed class Operation : IDisposable
    {
        private readonly FileLog _log;
        private readonly string _category;
        private readonly string _name;
        /// <summary>
        /// The stopwatch starts when the operation object is created, just after the opening line
        /// is written.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public Operation(FileLog log, string category, string name)
        {
            _log = log;
            _category = category;
            _name = name;
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            // Disposing twice writes a second closing line with the same elapsed time, since the
            // stopwatch is already stopped.
            _log.Write(LogLevel.Info, _category, $"< {_name} ({_stopwatch.ElapsedMilliseconds} ms)");
        }
    }
}
