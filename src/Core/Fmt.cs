namespace Stash.Core;

/// <summary>Times are stored as Unix milliseconds; this turns them, counts and sizes into words.</summary>
public static class Fmt
{
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static long Ms(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static DateTime Today => DateTime.Today;

    /// <summary>"1 item", "3 items".</summary>
    public static string Count(long n, string one, string? many = null)
        => n == 1 ? "1 " + one : $"{n:N0} {many ?? one + "s"}";

    /// <summary>The exact moment, for a tooltip.</summary>
    public static string When(long ms) => Local(ms).ToString("dddd d MMMM yyyy, HH:mm:ss");

    /// <summary>How long ago, short: "now", "5 min", "3 h", "2 days", then the date.</summary>
    public static string Ago(long ms)
    {
        // A time ahead of the clock reads as "now" rather than as a negative span.
        var ago = TimeSpan.FromMilliseconds(Math.Max(0, NowMs - ms));
        if (ago.TotalMinutes < 1) return "now";
        if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes} min";
        if (ago.TotalDays < 1) return $"{(int)ago.TotalHours} h";
        // Whole days, 1 to 6: "1 day", "3 days".
        if (ago.TotalDays < 7) return Count((int)ago.TotalDays, "day");
        var when = Local(ms);
        // The year is shown only for dates outside the current year.
        return when.ToString(when.Year == DateTime.Now.Year ? "d MMM" : "d MMM yyyy");
    }

    /// <summary>
    /// One decimal at most, and a trailing zero is dropped: 1536 gives "1.5 KB", 2048 gives "2 KB".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1048576.0:0.#} MB",
        _ => $"{bytes / 1073741824.0:0.#} GB",
    };
}
