/*
 * A settings page for what capture leaves out. The three check boxes save to the configuration as
 * soon as they change, while the list of excluded programs is saved only by its button. Refresh
 * copies the current configuration and the skipped counts into the controls, and Shown clears the
 * two status lines before calling it. Deleting everything asks first, then counts what is left to
 * decide whether to report success.
 */
using System.Windows;
using System.Windows.Controls;
using Stash.Core;

namespace Stash.Ui;

/// <summary>
/// What is never recorded, what was not recorded and why, and the way to delete everything.
/// Built like Settings: one card per kind, each with a sentence that says what will happen.
/// </summary>
public sealed class PrivacyPage : PageBase
{
    public override string Title => "Privacy";

    private readonly TextBox _apps = new()
    {
        Width = 330, Height = 160, HorizontalAlignment = HorizontalAlignment.Left,
        AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good), _skipped = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly TextBlock _deleted = Kit.T("", 12.5, Kit.Good, false, true);
    private readonly CheckBox _cards, _codes, _cloud;

    public PrivacyPage()
    {
        _cards = Kit.Check("Do not record what looks like a card number", v => App.Save(c => c.SkipCards = v));
        _codes = Kit.Check("Do not record a short code on its own, such as a one-time password (4 to 8 digits)", v => App.Save(c => c.SkipCodes = v));
        _cloud = Kit.Check("Do not record what the app marks as not for the cloud clipboard", v => App.Save(c => c.RespectCloudMarker = v));

        Content = Kit.Stack(14,
            Kit.Titled("Apps that are never recorded", Kit.Stack(10,
                Kit.T("Nothing you copy in these programs is recorded. Write one program file name a line, such as keepass.exe.", 12.5, Kit.Dim, false, true),
                _apps,
                Kit.Row(14, Kit.Btn("Save", SaveApps), _saved))),

            Kit.Titled("What else is not recorded", Kit.Stack(10, _cards, _codes, _cloud)),

            Kit.Titled("Not recorded since Stash started", _skipped),

            Kit.Titled("Delete everything", Kit.Stack(10,
                Kit.T("This removes every item, including pinned items and snippets, every stored picture and thumbnail, and every group, for good.", 12.5, Kit.Dim, false, true),
                Kit.Row(14, Kit.Danger("Delete everything", DeleteEverything), _deleted))));
    }

    public override void Shown() { _saved.Text = ""; _deleted.Text = ""; Refresh(); }

    public override void Refresh()
    {
        var cfg = App.Cfg;
        // The box is left alone while it has keyboard focus, so a refresh set off by another
        // change does not wipe a list still being typed.
        if (!_apps.IsKeyboardFocused) _apps.Text = string.Join("\r\n", cfg.ExcludedApps);
        _cards.IsChecked = cfg.SkipCards;
        _codes.IsChecked = cfg.SkipCodes;
        _cloud.IsChecked = cfg.RespectCloudMarker;

        // The text shows one line per reason with its count: a count of 1 reads "1 copy" and a
        // count of 3 reads "3 copies".
        _skipped.Text = App.Skipped.Count == 0 ? "Nothing so far."
            : string.Join("\n", App.Skipped.Select(s => Fmt.Count(s.Value, "copy", "copies") + ": " + Capture.Why(s.Key)));
    }

    private void SaveApps()
    {
        // Splitting on \n leaves the \r of a Windows line break, which the trim removes, and blank
        // lines are dropped. So "a.exe\r\n\r\nb.exe" saves two names, and Refresh joins them back
        // with \r\n.
        var apps = _apps.Text.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToList();
        App.Save(c => c.ExcludedApps = apps);
        _saved.Text = "Saved.";
    }

    private void DeleteEverything()
    {
        if (!Kit.Confirm(this, "Delete ALL of your clipboard history?\n\nEvery item, including pinned items and snippets, every stored "
                               + "picture and every group is deleted for good. This cannot be undone.")) return;
        App.DeleteEverything();
        // The result is judged from a fresh count, not from the delete call: any item left turns
        // the message into a failure shown in the warning colour.
        var left = App.Data.Totals().Total;
        _deleted.Text = left == 0 ? "Everything was deleted. Nothing you copied is left on this PC." : "Some items could not be deleted.";
        _deleted.Foreground = left == 0 ? Kit.Good : Kit.Bad;
    }
}
