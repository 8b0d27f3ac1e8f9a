using Mint.Client;
using Stash.Core;

namespace Stash.Ui;

/// <summary>The licence as the rest of Stash sees it: whether it may run, and what to call the state.</summary>
public static class Licensing
{
    public static readonly MintClient Client = new("Stash");

    // The maker's real pages are not known; these are placeholders.
    public const string StoreUrl = "https://example.com/stash/buy";
    public const string ManageUrl = "https://example.com/stash/licence";

    /// <summary>
    /// Read once when the type is first used. Reload refreshes it without raising Changed, and Set
    /// raises it.
    /// </summary>
    public static LicenceStatus Status { get; private set; } = Client.Status();

    /// <summary>Everything works: a licence, or a trial that has not ended.</summary>
    public static bool Full => Status.CanRun;

    public static event Action? Changed;

    public static UpdateInfo? PendingUpdate;

    /// <summary>
    /// Three parts, such as 1.4.2, or empty when the assembly has no version.
    /// </summary>
    public static string Version => typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "";

    public static void Set(LicenceStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    public static void Reload() => Status = Client.Status();

    /// <summary>
    /// Every state other than Valid and InTrial reads "Trial ended".
    /// </summary>
    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Valid => "Licensed",
        LicenceState.InTrial => "Trial, " + Fmt.Count(status.DaysLeft, "day") + " left",
        _ => "Trial ended",
    };
}
