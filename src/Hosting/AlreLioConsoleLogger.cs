/*
 * Writes application log entries to standard output as plain lines and drops framework categories.
 * The provider returns one shared logger for every category outside the Microsoft. and System.
 * prefixes, and that logger prints Information and higher. Configure clears existing providers,
 * adds this one and optionally the debug provider, then sets the level floor and framework
 * filters.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlreLio.Hosting;

public sealed class AlreLioConsoleLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
    {
        // Ordinal comparison is case-sensitive, so only exactly cased prefixes are silenced;
        // "Microsoft" without a dot still logs.
        if (categoryName.StartsWith("Microsoft.", StringComparison.Ordinal) ||
            categoryName.StartsWith("System.", StringComparison.Ordinal))
        {
            return NullLogger.Instance;
        }

        return AlreLioConsoleLogger.Instance;
    }

    public void Dispose()
    {
    }
}

internal sealed class AlreLioConsoleLogger : ILogger
{
    private AlreLioConsoleLogger()
    {
    }

    public static AlreLioConsoleLogger Instance { get; } = new();

    public IDisposable? BeginScope<TState>(TState state)
        where TState : notnull =>
        null;

    public bool IsEnabled(LogLevel logLevel) =>
        logLevel >= LogLevel.Information;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!this.IsEnabled(logLevel))
        {
            return;
        }

        var message = formatter(state, exception);
        // A blank message without an exception is dropped; with one it becomes a generic line,
        // because the exception itself is never written.
        if (string.IsNullOrWhiteSpace(message))
        {
            if (exception is null)
            {
                return;
            }

            message = "Operation failed.";
        }

        var line = new System.Text.StringBuilder();
        if (logLevel >= LogLevel.Error)
        {
            line.Append("ERROR: ");
        }
        else if (logLevel == LogLevel.Warning)
        {
            line.Append("WARN: ");
        }

        // Trailing whitespace is trimmed, e.g. a Warning "Disk low\n" prints "WARN: Disk low" with
        // no extra blank line; Error and Critical both get the ERROR: prefix.
        line.Append(message.TrimEnd());
        
        Console.WriteLine(line.ToString());
    }
}

public static class AlreLioConsoleLogging
{
    public static void Configure(ILoggingBuilder logging, bool includeDebugProvider)
    {
        logging.ClearProviders();
        logging.AddProvider(new AlreLioConsoleLoggerProvider());

        if (includeDebugProvider)
        {
            logging.AddDebug();
        }

        logging.SetMinimumLevel(LogLevel.Information);
        logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
        logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        logging.AddFilter("System.Net.Http", LogLevel.Warning);
    }
}
