namespace P6ScheduleDoctor.Core;

/// <summary>
/// Application log: timestamped lines appended to app.log in the
/// %LOCALAPPDATA%\P6ScheduleDoctor folder. A failure to write never breaks the caller.
/// </summary>
public static class AppLogger
{
    private static readonly object Sync = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "P6ScheduleDoctor", "app.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void FileOp(string action, string path, long bytes) => Write("FILE", $"{action}: {path} ({bytes:N0} bytes)");

    public static void Perf(string label, TimeSpan elapsed) => Write("PERF", $"{label}: {elapsed.TotalMilliseconds:F0} ms");

    private static void Write(string level, string message)
    {
        try
        {
            // The lock keeps threads in this process from interleaving lines or colliding on the
            // file. Other processes writing the same log are not covered by it.
            lock (Sync)
            {
                // The folder is recreated on every write, so if it is deleted while the app runs,
                // it is rebuilt and later lines are not lost.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the caller
        }
    }
}
