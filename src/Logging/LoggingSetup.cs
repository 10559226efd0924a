using Serilog;
using Serilog.Core;

namespace ControllerHelper.Logging;

/// <summary>
/// Owns the process-wide Serilog logger. While the troubleshooting log is on, every record down to
/// Debug goes to one file per session under %LOCALAPPDATA%\ControllerHelper\logs; while it is off,
/// records are discarded and nothing is written to disk. Switching takes effect immediately.
/// </summary>
public static class LoggingSetup
{
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ControllerHelper", "logs");

    /// <summary>
    /// Named once per process, so switching the log off and on again appends to the same file.
    /// </summary>
    static readonly string SessionLogFile =
        Path.Combine(LogDirectory, $"controllerhelper-{DateTime.Now:yyyyMMdd-HHmmss}.log");

    static readonly object Gate = new();

    public static bool LoggingEnabled { get; private set; }

    /// <summary>The file being written while logging is on; null while it is off.</summary>
    public static string? CurrentLogFile { get; private set; }

    /// <summary>Called once at start, after the settings are loaded.</summary>
    public static void Initialize(bool enabled) => SetLoggingEnabled(enabled);

    public static void SetLoggingEnabled(bool enabled)
    {
        lock (Gate)
        {
            var previous = Log.Logger;
            if (enabled)
            {
                Directory.CreateDirectory(LogDirectory);
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.File(SessionLogFile)
                    .CreateLogger();
                CurrentLogFile = SessionLogFile;
            }
            else
            {
                Log.Logger = Logger.None;
                CurrentLogFile = null;
            }
            LoggingEnabled = enabled;
            // Disposing the old logger flushes and closes its file.
            (previous as IDisposable)?.Dispose();
        }
    }

    /// <summary>Flushes and closes the log at exit.</summary>
    public static void Shutdown() => Log.CloseAndFlush();
}
