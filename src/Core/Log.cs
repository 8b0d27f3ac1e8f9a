using System.IO;

namespace Stash.Core;

/// <summary>A plain text log beside the data: what was not recorded and what went wrong.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string text)
    {
        // Logging never throws; a line that cannot be written is lost, so a log problem cannot
        // stop the caller.
        try
        {
            // Keeps lines written from several threads of this process from mixing.
            lock (Gate)
                File.AppendAllText(Path.Combine(Paths.BaseDir, "stash.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
        }
        catch { }
    }
}
