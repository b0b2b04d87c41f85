/*
 * Collects lines from every logger it hands out into one file per local day under the data
 * directory's logs folder. Each logger drops levels below Information, formats time, level,
 * category, message and any exception, and passes the text to the provider's Write, whose single
 * lock serialises appends across all loggers.
 */
namespace JellyDock.Services;

/// <summary>Writes the log to a file a day, jellydock-yyyyMMdd.log, in the logs folder of the data directory.</summary>
public sealed class FileLoggerProvider(string dataDir) : ILoggerProvider
{
    private readonly object _lock = new();
    private readonly string _dir = LogDirectory(dataDir);

    public static string LogDirectory(string dataDir) => Path.Combine(dataDir, "logs");

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string text)
    {
        lock (_lock)
        {
            try
            {
                // Created on every write, so a logs folder removed while running comes back.
                Directory.CreateDirectory(_dir);
                // The date is taken per write, so lines after local midnight start the next day's
                // file.
                File.AppendAllText(Path.Combine(_dir, $"jellydock-{DateTime.Now:yyyyMMdd}.log"), text);
            }
            catch (IOException) { } // a full or locked disk must not break the service
            catch (UnauthorizedAccessException) { }
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {category}: {formatter(state, exception)}";
            if (exception != null) line += Environment.NewLine + exception;
            provider.Write(line + Environment.NewLine);
        }
    }
}
