/*
 * Writes log lines to logs/app.log under the user's local application data folder, creating that
 * folder when the logger is constructed. Each call appends one timestamped, level-tagged line.
 */
namespace MeetNotesRecorder.Core.Services;

public class FileLogger : IAppLogger
{
    private readonly string _logFilePath;
    private readonly object _lock = new();

    public FileLogger()
    {
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetNotesRecorder", "logs");
        Directory.CreateDirectory(logDir);
        _logFilePath = Path.Combine(logDir, "app.log");
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message, Exception? ex = null)
    {
        // The exception's ToString output, stack trace included, follows the message after a " | "
        // separator.
        Write("ERROR", ex != null ? $"{message} | {ex}" : message);
    }

    private void Write(string level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
        // The lock serializes appends made through this instance, so lines from different threads
        // do not interleave.
        lock (_lock)
        {
            File.AppendAllText(_logFilePath, line);
        }
    }
}
