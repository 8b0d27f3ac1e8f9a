using System.IO;

namespace Stash.Core;

/// <summary>Where the history lives: %LOCALAPPDATA%\Stash, or the folder STASH_DATA names
/// (a test copy, which leaves the real history alone).</summary>
public static class Paths
{
    /// <summary>
    /// Read once at start; setting the variable later has no effect.
    /// </summary>
    private static readonly string? Override = Environment.GetEnvironmentVariable("STASH_DATA");

    /// <summary>
    /// An empty or blank value counts as unset.
    /// </summary>
    public static bool Overridden => !string.IsNullOrWhiteSpace(Override);

    public static string BaseDir => Overridden
        ? Path.GetFullPath(Override!)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stash");

    public static string DbFile => Path.Combine(BaseDir, "history.db");
    public static string ImagesDir => Path.Combine(BaseDir, "images");
    public static string ThumbsDir => Path.Combine(BaseDir, "thumbs");

    public static void EnsureDataDir()
    {
        // Creates BaseDir on the way. Folders that already exist are left as they are, so this may
        // run more than once.
        Directory.CreateDirectory(ImagesDir);
        Directory.CreateDirectory(ThumbsDir);
    }
}
