/*
 * Writes each info or crash entry as its own UTF-8 text file under a fixed ProgramData folder.
 * Each file is named by prefix and local time to the millisecond and holds the time, context,
 * assembly version, environment details and, for crashes, the exception text. ClearLogs deletes
 * the existing .log files there. Both operations swallow every exception, so logging cannot take
 * the application down from inside a handler.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace FSFreeSize;

public static class CrashLogger
{
    public const string LogDirectory = @"C:\ProgramData\FSFreeSize";

    /// <summary>
    /// Guards only the File.WriteAllText call, so writes coming from several threads' handlers do
    /// not run at the same time.
    /// </summary>
    private static readonly object SyncRoot = new();

    public static void WriteInfo(string message)
        => Write("info", message, null);

    public static void ClearLogs()
    {
        try
        {
            // Creating the directory first lets enumeration succeed on the first run. The call
            // does nothing if the folder already exists.
            Directory.CreateDirectory(LogDirectory);
            // Only files ending in .log are deleted, and subfolders and other files stay.
            foreach (string file in Directory.EnumerateFiles(LogDirectory, "*.log"))
            {
                File.Delete(file);
            }
        }
        catch
        {
            // Logging must never break the application.
        }
    }

    public static void WriteException(Exception exception, string context)
        => Write("crash", context, exception);

    private static void Write(string prefix, string context, Exception? exception)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);

            var now = DateTime.Now;
            // The name is the prefix, a dash, then yyyyMMdd-HHmmss-fff. A crash file therefore
            // starts with "crash-" and an info file with "info-".
            string path = Path.Combine(LogDirectory, $"{prefix}-{now:yyyyMMdd-HHmmss-fff}.log");
            var builder = new StringBuilder();
            // DateTime.Now has Kind Local, so the round-trip "O" format includes the local UTC
            // offset.
            builder.AppendLine($"Time: {now:O}");
            builder.AppendLine($"Context: {context}");
            builder.AppendLine($"Version: {GetVersion()}");
            builder.AppendLine($"OS: {Environment.OSVersion}");
            builder.AppendLine($".NET: {Environment.Version}");
            builder.AppendLine($"Process: {Environment.ProcessPath}");
            builder.AppendLine($"Machine: {Environment.MachineName}");
            builder.AppendLine($"User: {Environment.UserName}");
            builder.AppendLine();
            if (exception is not null)
            {
                // Exception.ToString includes the type, message, stack trace and inner exceptions.
                builder.AppendLine(exception.ToString());
            }

            lock (SyncRoot)
            {
                File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break the application.
        }
    }

    /// <summary>
    /// Falls back to "unknown" when this assembly carries no informational version attribute.
    /// </summary>
    private static string GetVersion()
        => Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "unknown";
}
