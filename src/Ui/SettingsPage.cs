/*
 * Builds the settings screen and writes each change to the app configuration through App.Save as
 * soon as a control reports it, except the three retention limits, which wait for the Save button.
 * Shown calls Refresh, which copies the current configuration back into every control. While it
 * does so it lowers _loaded, so the theme pills' handler does not save the value it is being
 * given. Each shortcut row is tied to its hotkey slot by index, and SaveKey rejects a combination
 * another slot already holds. The static start-up helpers read and write a value named Stash under
 * the current user's Run key.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Stash.Core;

namespace Stash.Ui;

/// <summary>
/// Settings, one card per kind of setting and a plain sentence above each one that
/// says what will happen rather than what the control is called.
/// </summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";


    /// <summary>
    /// Both arrays are indexed by hotkey slot, 0 to Hotkeys.Count - 1, in the same order as
    /// Hotkeys.Names and as the four-key arrays built in Refresh and SaveKey.
    /// </summary>
    private readonly HotkeyBox[] _keys = new HotkeyBox[Hotkeys.Count];
    private readonly TextBlock[] _keyNotes = new TextBlock[Hotkeys.Count];
    private readonly TextBox _items = Kit.Box(80), _days = Kit.Box(80), _mb = Kit.Box(80);
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, false, true), _about = Kit.T("", 12.5, Kit.Dim, false, true);
    private readonly CheckBox _images, _files, _restore, _autostart;
    private readonly StackPanel _themes;
    /// <summary>
    /// False while Refresh is pushing configuration into the controls, so the theme handler ignores
    /// the selection it sets.
    /// </summary>
    private bool _loaded;

    public SettingsPage()
    {
        var keysPanel = new StackPanel();

        for (int i = 0; i < Hotkeys.Count; i++)
        {
            // Copies the loop counter so each Picked handler saves its own row; capturing i itself
            // would leave every handler holding Hotkeys.Count once the loop ends.
            int index = i;
            _keys[i] = new HotkeyBox();
            _keyNotes[i] = Kit.T("", 12, Kit.Watch);
            _keys[i].Picked += () => SaveKey(index);

            keysPanel.Children.Add(Kit.Row(12,
                Kit.T(Hotkeys.Names[i], 13, null).Let(t => { t.Width = 290; return t; }),
                _keys[i], _keyNotes[i]).Let(row => { row.Margin = new Thickness(0, 0, 0, 8); return row; }));
        }

        // Each callback receives the new checked state and writes just its one field through
        // App.Save.
        _images = Kit.Check("Record copied pictures", v => App.Save(c => c.RecordImages = v));
        _files = Kit.Check("Record copied files (as the list of their paths, never copies of the files)",
            v => App.Save(c => c.RecordFiles = v));
        _restore = Kit.Check("After pasting, put back what was on the clipboard before",
            v => App.Save(c => c.RestoreClipboard = v));
        _autostart = Kit.Check("Start Stash when I sign in to Windows", SetAutostart);

        _themes = Kit.Pills(
        [
            ("Match Windows", (int)Theme.System), ("Light", (int)Theme.Light), ("Dark", (int)Theme.Dark),
        ], 0, v =>
        {
            // Maps the pill index back to the stored text; any index other than Light or Dark is
            // saved as "system".
            if (_loaded) App.Save(c => c.Theme = v switch
            {
                (int)Theme.Light => "light", (int)Theme.Dark => "dark", _ => "system",
            });
        });

        Content = Kit.Stack(14,
            Kit.Titled("Shortcuts", Kit.Stack(4,
                keysPanel,
                Kit.Note("Click a box and press the keys you want; Backspace clears it. Win+V stays with Windows' own clipboard history and cannot be chosen. A shortcut that Windows or another app already holds is marked \"taken\": choose another."),
                Kit.Note("Bear in mind that a shortcut Stash holds no longer reaches the app in front. Ctrl+Shift+V, the default, is \"paste without formatting\" in some browsers and chat apps; in Stash, Shift+Enter in the list does that job."))),

            Kit.Titled("In the list", Kit.Stack(6,
                Kit.T("Type to search  ·  Up and Down to move  ·  Enter pastes into the window you were in  ·  Shift+Enter pastes as plain text  ·  1 to 9 paste the first nine at once (Ctrl+1 to 9 while a search is typed)  ·  Tab and Shift+Tab move between History, Pinned and your groups  ·  / and the start of a group's name jumps to it  ·  Ctrl+T pastes with a change (trim, upper, lower or title case, no line breaks, sort, remove duplicates)  ·  Ctrl+P pins  ·  Ctrl+Q adds to the paste queue  ·  Ctrl+O opens a link, a file's folder or a picture  ·  Delete removes the item  ·  Esc closes.", 12.5, Kit.Dim, false, true))),

            Kit.Titled("How much to keep", Kit.Stack(10,
                Kit.Row(8, "Keep the last", _items, "items  (0 = no limit)"),
                Kit.Row(8, "Keep items for", _days, "days  (0 = for ever)"),
                Kit.Row(8, "Do not record anything larger than", _mb, "MB  (0 = no limit)"),
                Kit.Note("Whichever limit is reached first applies. Pinned items and snippets in groups are never removed by these limits. A picture's size is measured as it is stored."),
                Kit.Row(14, Kit.Btn("Save", SaveLimits), _saved),
                _images, _files)),

            Kit.Titled("Pasting", Kit.Stack(10,
                Kit.T("Stash pastes by putting the item on the clipboard and pressing Ctrl+V for you in the window you were in.", 12.5, Kit.Dim, false, true),
                _restore,
                Kit.Note("With this off, the item you pasted stays on the clipboard afterwards, so Ctrl+V pastes it again. With it on, your previous clipboard is put back about a second after the paste."),
                Kit.T("Windows that run as administrator: Windows does not allow an ordinary program to type into a window that runs as administrator, and Stash is an ordinary program. When the window in front is one of those, Stash does not pretend: it leaves the item on the clipboard and tells you to press Ctrl+V yourself. It can paste into such windows only if Stash itself is started with \"Run as administrator\".", 12.5, Kit.Watch, false, true))),

            Kit.Titled("Paste queue", Kit.Stack(8,
                Kit.T("Collect several copies, then paste them one after another in the order you copied them. Press the \"start collecting\" shortcut, copy the things you need, then press the \"paste next\" shortcut once for each.", 12.5, Kit.Dim, false, true),
                Kit.Row(10, Kit.Ghost("Start or stop collecting", App.ToggleCollecting), Kit.Ghost("Empty the queue", App.ClearQueue)))),

            Kit.Titled("Appearance", _themes),

            Kit.Titled("Start-up", Kit.Stack(8,
                _autostart,
                Kit.Note("Stash can only record what is copied while it is running. It sits in the notification area and does nothing between copies."))),

            Kit.Titled("About", _about));
    }


    public override void Shown() { _saved.Text = ""; Refresh(); }

    public override void Refresh()
    {
        // Lowered first so that setting the theme pill below is not saved straight back.
        _loaded = false;
        var cfg = App.Cfg;

        /// Read straight from the settings rather than from App.Keys, whose texts are kept
        /// off the main thread and may not be loaded on the first draw, which would show
        /// every box as empty until you opened another tab and came back.
        var hotkeys = new[] { cfg.PopupKey, cfg.PlainKey, cfg.QueuePasteKey, cfg.QueueCollectKey };
        for (int i = 0; i < Hotkeys.Count; i++)
        {
            /// Don't move a box out from under someone who is in the middle of pressing keys.
            if (!_keys[i].IsKeyboardFocused) _keys[i].Set(hotkeys[i]);

            // "taken" wins over "off", and "off" shows only when the saved combination has no key
            // (Key 0). Before App.Keys exists, the ?. comparison is false, so no row is reported
            // taken.
            _keyNotes[i].Text = App.Keys?.Taken[i] == true ? "taken by Windows or another app" : hotkeys[i].Key == 0 ? "off" : "";
        }

        // A focused box is skipped for the same reason as the shortcut boxes, so a limit still
        // being typed is not overwritten.
        if (!_items.IsKeyboardFocused) _items.Text = cfg.KeepItems.ToString();
        if (!_days.IsKeyboardFocused) _days.Text = cfg.KeepDays.ToString();
        if (!_mb.IsKeyboardFocused) _mb.Text = cfg.MaxItemMb.ToString();

        _images.IsChecked = cfg.RecordImages;
        _files.IsChecked = cfg.RecordFiles;
        _restore.IsChecked = cfg.RestoreClipboard;
        _autostart.IsChecked = AutostartOn();

        // Any unrecognised theme text shows as Match Windows, mirroring how the pill handler saves
        // it.
        Kit.SetPill(_themes, cfg.Theme switch { "light" => (int)Theme.Light, "dark" => (int)Theme.Dark, _ => (int)Theme.System });

        _about.Text = "Stash " + Licensing.Version + "  ·  history in " + Paths.BaseDir + " (" + Fmt.Size(Media.DiskBytes()) + ")"
            + (Paths.Overridden ? "  ·  test copy" : "")
            + (Native.SelfElevated ? "  ·  running as administrator" : "");
        // Raised only after every control has been set, so later pill clicks by the user are saved
        // again.
        _loaded = true;
    }


    private void SaveKey(int index)
    {
        var picked = _keys[index].Value;
        // Read fresh from App.Cfg, so the clash check compares against what is saved now, not what
        // the boxes show.
        var all = new[] { App.Cfg.PopupKey, App.Cfg.PlainKey, App.Cfg.QueuePasteKey, App.Cfg.QueueCollectKey };

        /// The same combination in two rows would silently bind the later one.
        for (int i = 0; i < all.Length; i++)
            if (i != index && picked.Key != 0 && all[i].Key == picked.Key && all[i].Mods == picked.Mods)
            {
                // On a clash nothing is saved: the row names the slot that holds the combination
                // and its box goes back to its saved value. A cleared pick (Key 0) never clashes,
                // so several rows can be off at once.
                _keyNotes[index].Text = "already used for \"" + Hotkeys.Names[i] + "\"";
                _keys[index].Set(all[index]);
                return;
            }

        App.Save(c =>
        {
            // Any index other than the first three constants falls to QueueCollectKey.
            switch (index)
            {
                case Hotkeys.Popup: c.PopupKey = picked; break;
                case Hotkeys.Plain: c.PlainKey = picked; break;
                case Hotkeys.QueuePaste: c.QueuePasteKey = picked; break;
                default: c.QueueCollectKey = picked; break;
            }
        });
        // Dropping focus after saving lets the next Refresh update this box, since Refresh leaves
        // a focused box alone.
        Keyboard.ClearFocus();
    }


    private void SaveLimits()
    {
        // Accepts a trimmed whole number from 0 to max. Otherwise it shows the message in the bad
        // colour, focuses the offending box and returns false. For example, "-5" for days parses
        // but fails the range check.
        bool Parse(TextBox box, int max, out int value)
        {
            if (int.TryParse(box.Text.Trim(), out value) && value >= 0 && value <= max) return true;

            _saved.Foreground = Kit.Bad;
            _saved.Text = $"\"{box.Text}\" is not valid. Enter a whole number from 0 to {max:N0}.";
            box.Focus();
            return false;
        }

        // The || chain stops at the first invalid box, so only one error shows and nothing is
        // saved unless all three are valid.
        if (!Parse(_items, 10_000_000, out int items)
            || !Parse(_days, 36_500, out int days)
            || !Parse(_mb, 2_000, out int mb)) return;

        App.Save(c => { c.KeepItems = items; c.KeepDays = days; c.MaxItemMb = mb; });
        // Purge runs straight after the save with the updated configuration, so lowered limits
        // take effect at once; its result is the number of items removed.
        int removed = App.Data.Purge(App.Cfg);

        _saved.Foreground = Kit.Good;
        _saved.Text = removed > 0
            ? "Saved. " + Fmt.Count(removed, "item") + " over the new limits were removed."
            : "Saved.";

        // App.Bump is called only when items were actually removed.
        if (removed > 0) App.Bump();
    }


    // ---- Start-up ------------------------------------------------------------------

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Only the presence of the value is checked, not the path it holds; any registry failure reads
    /// as off.
    /// </summary>
    public static bool AutostartOn()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue("Stash") != null;
        }
        catch { return false; }
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);

            // The process path is quoted so a folder with spaces still works, and --tray is
            // passed. Turning it off tolerates an absent value. Errors are only logged, so the
            // check box callback never sees an exception.
            if (on) run.SetValue("Stash", "\"" + Environment.ProcessPath + "\" --tray");
            else run.DeleteValue("Stash", throwOnMissingValue: false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>
    /// An installed copy starts with the sign-in once, on by default, the way a clipboard
    /// tool should. This is not repeated, so turning it off afterwards is respected and a
    /// reinstall does not switch it back on behind your back. A test copy with its own
    /// data folder does nothing here.
    /// </summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // A copy whose data folder is overridden never touches the Run key here.
            if (Paths.Overridden) return;

            // The presence of unins000.exe beside the executable is what marks an installed copy;
            // without it nothing happens.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;

            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Stash");
            // The AutostartSet marker is written before autostart is switched on. Since
            // SetAutostart swallows its own errors, a failed attempt is still never repeated on a
            // later start.
            if (key.GetValue("AutostartSet") != null) return;

            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
