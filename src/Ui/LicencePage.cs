/*
 * Shows the licence state and update controls, and lets the user act on them. Render reads
 * Licensing.Status and sets the texts, colours and panel visibility. It runs on construction,
 * whenever Licensing raises Changed, and whenever the page is shown or refreshed. The key, check
 * and deactivate buttons go through Busy, so only one network action runs at a time. Each of these
 * calls Licensing.Client and passes the resulting status to Licensing.Set. The update actions
 * share Licensing.PendingUpdate: CheckUpdate fills it, ShowPendingUpdate displays it and Install
 * downloads and launches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;
using Stash.Core;
using static Stash.Ui.Kit;

namespace Stash.Ui;

/// <summary>Licensing and updates, including the screen shown once the trial has ended.</summary>
public sealed class LicencePage : PageBase
{
    private readonly Border _deleteCard;
    private readonly TextBlock _deleteNote = T("", 12.5, Good, wrap: true);
    /// <summary>
    /// Foreground is passed as null! here because Render assigns the real colour from the licence
    /// state before the page is first shown.
    /// </summary>
    private readonly TextBlock _state = T("", 24, null!, bold: true);
    private readonly TextBlock _message = T("", 13.5, null!, wrap: true);
    private readonly TextBlock _detail = T("", 12.5, Dim, wrap: true);
    private readonly TextBlock _note = T("", 12.5, Dim, wrap: true);
    /// <summary>
    /// Typed characters are upper-cased as entered, so the key reaches ActivateAsync in capitals.
    /// </summary>
    private readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    private readonly Button _activate = Btn("Activate");
    private readonly Button _buy = Btn("Buy a licence");
    private readonly Button _check = Btn("Check licence now");
    private readonly Button _deactivate = Btn("Deactivate this PC");
    private readonly Button _manage = Btn("Manage licence online");
    private readonly StackPanel _keyPanel;
    private readonly StackPanel _ownerPanel;
    private readonly TextBlock _updateText = T("", 13, null!, wrap: true);
    private readonly Button _updateCheck = Btn("Check for updates");
    private readonly Button _install = Btn("Download and install");
    /// <summary>
    /// Shared by every Busy-wrapped action. Clicks arriving while an awaited action is still
    /// running are dropped, not queued.
    /// </summary>
    private bool _busy;

    public override string Title => "Licence";

    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };
    /// <summary>
    /// Only children that are FrameworkElements get vertical centring; any other UIElement is added
    /// as it is.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids) { if (kid is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center; panel.Children.Add(kid); }
        return panel;
    }

    public LicencePage()
    {
        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box runs the same Activate as the button, and the Busy guard stops the
        // two from overlapping.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();
        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Stack(12, T("Enter the licence key from your purchase email to use Stash on this PC.", 13, Dim, wrap: true), Line(_key, _activate, _buy));
        // Replaces the "Activate" label given by Btn in the field initialiser; this later
        // assignment is the one shown.
        _activate.Content = "Enter licence key";
        _ownerPanel = Stack(0, Line(_check, _deactivate, _manage));
        // Built once here; Render only toggles its visibility.
        _deleteCard = Titled("Your clipboard history is still yours", Stack(10,
            T("Stash keeps what it recorded during the trial on this PC, encrypted, and shows it again once a licence is "
              + "entered. If you would rather it were gone, delete it here. This removes every item, every stored picture "
              + "and thumbnail, and every group, for good. No licence is needed for this.", 12.5, Dim, wrap: true),
            Row(14, Danger("Delete all my clipboard history", DeleteAll), _deleteNote)));
        Content = Stack(14,
            Card(Stack(8, _state, _message, _detail), 16),
            Card(Stack(12, _keyPanel, _ownerPanel, _note), 16),
            _deleteCard,
            Titled("How the licence works", Stack(10,
                T("Stash needs a licence. The 14-day trial has everything; when it ends without a licence, Stash stops recording "
                  + "the clipboard, gives its shortcuts back to Windows and opens only this page. Nothing is deleted unless you "
                  + "ask: the history and your snippets stay on this PC and are usable again as soon as a licence is active. "
                  + "The ordinary Windows clipboard, Ctrl+C and Ctrl+V, is never affected.", 12.5, Dim, wrap: true),
                T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. "
                  + "The version you have keeps working after that.", 12.5, Dim, wrap: true))),
            Titled("Updates", Stack(12, _updateText, Line(_updateCheck, _install))));
        // Default text, replaced by ShowPendingUpdate or CheckUpdate once an update check has a
        // result.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;

        // Render reruns whenever Licensing raises Changed, so status changes made elsewhere in the
        // app also appear here. The direct call paints the initial state.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clears the note left by an earlier action, so Render then collapses it and a stale
        // result is not shown on return.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Valid is shown in Good; any other state whose CanRun is true is shown in Accent;
        // everything else is shown in Watch.
        _state.Foreground = status.State == LicenceState.Valid ? Good : status.CanRun ? Accent : Watch;

        // Rebuilt on every render because the Valid entry takes the current status.Message.
        var message = new Dictionary<LicenceState, string>
        {
            [LicenceState.InTrial] = "Everything is unlocked during the trial. When it ends, Stash stops recording and opens only "
                                     + "this page until a licence key is entered.",
            [LicenceState.TrialExpired] = "The trial has ended, so Stash has stopped: nothing you copy is being recorded, the "
                                          + "shortcuts do nothing and the history cannot be opened. Copying and pasting in Windows "
                                          + "itself works as always. Enter a licence key, or buy one, to carry on where you left off. "
                                          + "Everything recorded so far is still on this PC.",
            [LicenceState.Valid] = status.Message,
        };
        // A state without an entry shows the status message followed by the sentence saying
        // recording has stopped.
        _message.Text = message.TryGetValue(status.State, out var text) ? text : status.Message + " Stash has stopped recording until this is put right.";

        var detail = new List<string>();
        if (status.Licence is { } info)
        {
            detail.Add($"Covers versions released until {info.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means no offline limit. Otherwise the limit is converted to
            // local time before formatting.
            detail.Add(info.OfflineUntil is { } off
                ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (status.LicenceFileRejected) detail.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", detail);
        // Collapsed when there are no lines, so the empty block takes no space in the card.
        _detail.Visibility = detail.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Ownership depends on a licence being present, not on the state, so an owned licence in a
        // non-Valid state still shows the owner buttons.
        var owned = status.Licence != null;
        _keyPanel.Visibility = owned ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = owned ? Visibility.Visible : Visibility.Collapsed;
        // Visibility follows the note's current text, so a re-render keeps an action's message
        // visible.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;

        // Deletion is offered only while Stash cannot run. The old result is cleared once it can,
        // so it does not reappear later.
        _deleteCard.Visibility = status.CanRun ? Visibility.Collapsed : Visibility.Visible;
        if (status.CanRun) _deleteNote.Text = "";
    }

    public override void Refresh() => Render();

    private void DeleteAll()
    {
        if (!Confirm(this, "Delete ALL of your clipboard history?\n\nEvery item, including pinned items and snippets, every stored "
                           + "picture and every group is deleted for good. This cannot be undone, and a licence will not bring it back.", "Stash"))
            return;
        // Success is judged by counting what is left afterwards. A total of zero reports full
        // deletion; anything above zero is reported in red as partial.
        App.DeleteEverything();
        var left = App.Data.Totals().Total;
        _deleteNote.Text = left == 0 ? "Everything was deleted. Nothing you copied is left on this PC."
                                     : "Some items could not be deleted.";
        _deleteNote.Foreground = left == 0 ? Good : Bad;
    }

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Bad : Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        // UseShellExecute makes the shell open the URL in the default handler. The process object
        // is disposed at once, and failures are only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("Open link: " + ex.Message); }
    }

    private async Task Busy(Func<Task> action)
    {
        // When another action is running, this returns at once and the requested action never
        // runs.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception ex)
        {
            // The log gets the full exception, while the user sees only its message.
            Log.Write("Licence action: " + ex);
            Say("Something went wrong: " + ex.Message, true);
        }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        // Surrounding whitespace is removed, so a key that is all spaces counts as empty.
        var key = _key.Text.Trim();
        if (key == "")
        {
            Say("Enter your licence key first.", true);
            return;
        }

        // Clears any earlier note before the network call.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key stays in the box after a failure so it can be corrected.
        if (result.Success) _key.Clear();
        // The returned status is applied on failure too, since the server's reply may still change
        // the local state.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(true);
        Licensing.Set(result.Status);
        // Outcomes not listed leave the note empty, as it was cleared on entry.
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.Stopped: Say(result.Status.Message, true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // The confirmation runs inside Busy, so other actions are ignored while the dialog is
        // open.
        if (MessageBox.Show(Window.GetWindow(this),
                "Deactivate this PC so the licence can be used on another one?", "Stash",
                MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;

        var removed = await Licensing.Client.DeactivateAsync();
        // Local licence data is re-read and applied whether or not the server accepted the
        // deactivation.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(removed ? "This PC is deactivated. The licence can now be used on another PC."
            : "The licence server could not be reached, so this PC is still activated.", !removed);
    });

    private void ShowPendingUpdate()
    {
        var update = Licensing.PendingUpdate;
        if (update == null) return;
        // Size is divided by 1048576 and shown with one decimal, so 15728640 gives 15.0 MB.
        // TrimEnd drops the trailing newline when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The previous offer is withdrawn before asking, so a failed check leaves nothing
        // installable. Exception types not caught below reach Busy and appear in the note.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update != null) ShowPendingUpdate();
            else if (!check.Entitled)
                _updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} "
                                   + $"to get it. Version {Licensing.Version} keeps working.";
            else _updateText.Text = $"You have the latest version ({Licensing.Version}).";
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        if (update == null) return;
        try
        {
            // Created on the UI thread, so each report updates the text there. A value of 0.42 is
            // shown as 42%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // The installer starts before the app quits. A Win32Exception from launching it keeps
            // the app running and is reported below.
            Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
