// A stand-in for Mint.Client, the maker's licensing client, and for its licence server, neither of
// which can be had here. It keeps the real trial (14 days from the first run, recorded in the
// client's own folder) and answers as a server that is never reached: no key is accepted, none is
// made, and there are no updates. Only the members that Stash calls.
using System.Diagnostics;
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { InTrial, TrialExpired, Valid }

public enum CheckOutcome { Confirmed, Unreachable, Stopped }

public sealed record LicenceInfo(DateTime UpdatesUntil, DateTimeOffset? OfflineUntil);

public sealed record LicenceStatus(LicenceState State, bool CanRun, string Message, int DaysLeft,
    LicenceInfo? Licence = null, bool LicenceFileRejected = false);

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record CheckResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class MintClient(string product)
{
    public const int TrialDays = 14;

    private const string Unreachable = "The licence server could not be reached.";

    private string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint", product);

    /// <summary>The trial starts at the first run. A start later than now means the clock was put back: that ends it.</summary>
    public LicenceStatus Status()
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, "trial");
        if (!File.Exists(file)) File.WriteAllText(file, DateTimeOffset.UtcNow.ToString("O"));
        var started = DateTimeOffset.TryParse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var s)
            ? s : DateTimeOffset.MinValue;

        var now = DateTimeOffset.UtcNow;
        var left = started > now ? 0 : Math.Max(0, (int)Math.Ceiling(TrialDays - (now - started).TotalDays));
        // This client cannot verify a licence file, so one found on disk is not taken.
        var rejected = File.Exists(Path.Combine(Folder, "licence"));
        return left > 0
            ? new(LicenceState.InTrial, true, $"The trial has {left} {(left == 1 ? "day" : "days")} left.", left, null, rejected)
            : new(LicenceState.TrialExpired, false, "The trial has ended.", 0, null, rejected);
    }

    public Task<ActivationResult> ActivateAsync(string key)
        => Task.FromResult(new ActivationResult(false, Unreachable + " The key was not checked.", Status()));

    public Task<CheckResult> RefreshAsync(bool force)
        => Task.FromResult(new CheckResult(CheckOutcome.Unreachable, Status()));

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync()
        => Task.FromException<UpdateCheck>(new MintUnreachableException(Unreachable));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress)
        => Task.FromException<string>(new MintUnreachableException(Unreachable));

    public void LaunchInstaller(string path, UpdateInfo update, string arguments)
        => Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true })?.Dispose();
}
