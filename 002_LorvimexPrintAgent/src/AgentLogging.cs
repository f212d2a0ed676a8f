/*
 * Appends timestamped lines, with an optional exception appended, to agent.log under the local
 * application data folder. Before each write, a log larger than 2 MiB is renamed to
 * agent.previous.log. Any failure inside Write is swallowed, so callers never see an exception
 * from logging.
 */
using System;
using System.IO;

namespace Lorvimex.PrintAgent;

public static class AgentLog
{
    private static readonly object Sync = new();

    public static string FolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "PrintAgent");

    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            Directory.CreateDirectory(FolderPath);
            string path = Path.Combine(FolderPath, "agent.log");
            lock (Sync)
            {
                // 2 * 1024 * 1024 is 2,097,152 bytes; only one previous log is kept, because an
                // older one is deleted before the rename.
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                {
                    string old = Path.Combine(FolderPath, "agent.previous.log");
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
            }

            string text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{(exception is null ? "" : Environment.NewLine + exception)}{Environment.NewLine}";
            lock (Sync) File.AppendAllText(path, text);
        }
        catch
        {
            // Logging must never interrupt printing or make the tray application crash.
        }
    }
}
