/*
 * Appends timestamped lines to one log file per process. Each call to Write first runs Initialize,
 * which fixes the file name once and prunes older logs. It then appends under the same lock. Write
 * swallows every failure, so logging never throws to its callers.
 */
namespace WeldeLor;

internal static class LauncherLogger
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Stays null until the first Initialize. After that, ??= keeps the same file for the rest of
    /// the process.
    /// </summary>
    private static string? _logFile;

    public static void Initialize()
    {
        LauncherPaths.EnsureDirectories();
        lock (SyncRoot)
        {
            _logFile ??= Path.Combine(LauncherPaths.LogDirectory, $"launcher-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");

            // Sorted by last write time, newest first, so every log after the ten most recent is
            // deleted.
            foreach (var oldLog in Directory.EnumerateFiles(LauncherPaths.LogDirectory, "launcher-*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Skip(10))
            {
                // A log that cannot be deleted, for example because it is locked, is skipped.
                try { File.Delete(oldLog); } catch { }
            }
        }
    }

    public static void Info(string message) => Write("INFO", message, null);
    public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            Initialize();
            lock (SyncRoot)
            {
                // The "O" format gives a round-trip local timestamp with offset. An exception's
                // full text follows on its own lines.
                File.AppendAllText(_logFile!, $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}" +
                    (exception is null ? string.Empty : exception + Environment.NewLine));
            }
        }
        catch { }
    }
}
