/*
 * Shows the clipboard history as a filterable, multi-select list with buttons that act on the
 * selection. Every filter control (search box, type pills, app and date pickers) calls Load, which
 * builds a Filter through Current, fetches up to Most items from App.Data, restores the previous
 * selection by id, and fills in the empty-list message and the note. Buttons then enables and
 * relabels the actions to suit the selection. Actions read the selection through Picked or One,
 * change App.Data and usually set _said before calling App.Bump. The next Load shows _said in the
 * note and clears it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Stash.Core;

namespace Stash.Ui;

/// <summary>
/// Browse, search and manage the whole history. Most of the app minus the capture, built from the
/// same controls so it looks like the rest of Stash rather than a database viewer.
/// </summary>
public sealed class HistoryPage : PageBase
{
    /// <summary>
    /// Cap on rows fetched per load; the note quotes it when the history holds more.
    /// </summary>
    const int Most = 1000;
    /// <summary>
    /// The position of each entry matters: Current maps indexes 1 to 5 to time ranges, so
    /// reordering this list changes what each choice filters.
    /// </summary>
    static readonly string[] Dates = ["Any time", "Today", "Yesterday", "Last 7 days", "Last 30 days", "Older than 30 days"];

    readonly TextBox _search;
    readonly ListBox _list;
    readonly Picker _app, _date, _group, _transform;
    readonly TextBlock _note, _empty;
    readonly Button _copy, _plain, _pin, _edit, _merge, _quick, _savePicture, _export, _delete;

    /// <summary>
    /// Value of the selected type pill, set by the pills callback before it reloads.
    /// </summary>
    int _type = FilterType.All;
    /// <summary>
    /// Sorted apps behind the _app picker; picker index i maps to _apps[i - 1] because index 0 is
    /// "Any app".
    /// </summary>
    List<SourceApp> _apps = [];
    /// <summary>
    /// Same order as the _group options, so AddToGroup can turn a picked index back into a group.
    /// </summary>
    List<Group> _groups = [];
    /// <summary>
    /// One-shot status message, shown in front of the count by the next Load and then cleared.
    /// </summary>
    string _said = "";

    public override string Title => "History";
    public override bool Fills => true;

    public HistoryPage()
    {
        _search = Kit.Box(250, "");

        _list = new ListBox
        {
            Style = (Style)Application.Current.FindResource("Rows"),
            ItemTemplate = RowView.Template(),
            SelectionMode = SelectionMode.Extended,
        };

        _app = new Picker(190, "Any app");
        _date = new Picker(160, "Any time");
        _group = new Picker(150, "Add to group") { Action = true };
        _transform = new Picker(150, "Copy changed") { Action = true };

        _note = Kit.T("", 12, Kit.Faint, wrap: true);
        _empty = Kit.T("", 13, Kit.Faint, wrap: true);

        _copy = Kit.Btn("Copy", () => { if (One is { } x) App.CopyItem(x.Id); });
        _plain = Kit.Ghost("Copy as plain text", () => { if (One is { } x) App.CopyItem(x.Id, plain: true); });
        _pin = Kit.Ghost("Pin", TogglePin);
        _edit = Kit.Ghost("Edit", Edit);
        _merge = Kit.Ghost("Merge", Merge);
        _quick = Kit.Ghost("Open", () => { if (One is { } x) App.QuickAction(x); });
        // The message appears only when SavePicture returns true.
        _savePicture = Kit.Ghost("Save picture…", () => { if (One is { Kind: Kind.Image } x && ImageWindow.SavePicture(x)) Say("Picture saved."); });
        _export = Kit.Ghost("Export…", Export);
        _delete = Kit.Danger("Delete", Delete);

        var types = Kit.Pills(FilterType.Options, FilterType.All, v => { _type = v; Load(); });

        _date.SetOptions(Dates, 0);
        _date.Picked += _ => Load();
        _app.Picked += _ => Load();
        _group.Picked += AddToGroup;
        // The names are added in Transforms.All order, so the picked index at the next line
        // indexes the same list; -1 starts with nothing chosen.
        _transform.SetOptions(Transforms.All.Select(t => t.Name), -1);
        // Image items are ignored, matching Buttons, which disables this picker for them.
        _transform.Picked += i => { if (One is { Kind: not Kind.Image } x) App.CopyItem(x.Id, Transforms.All[i].Run); };
        _search.TextChanged += (_, _) => Load();

        var finder = Kit.Wrap(10,
            Kit.Row(8, Kit.Glyph("\uE721", 13, Kit.Dim), _search), types, _app, _date);

        var actions = Kit.Wrap(8, _copy, _plain, _pin, _group, _edit, _merge, _transform, _quick, _savePicture, _export, _delete,
            Kit.Ghost("Delete a range…", DeleteRange), Kit.Ghost("Clear history…", Clear));

        // A selection change only updates the buttons; it does not reload.
        _list.SelectionChanged += (_, _) => Buttons();
        _list.MouseDoubleClick += (_, _) => { if (One is { } x) App.CopyItem(x.Id); };
        _list.KeyDown += (_, e) =>
        {
            // Enter copies, Delete removes.
            if (e.Key == Key.Enter && One is { } pick) { e.Handled = true; App.CopyItem(pick.Id); }
            else if (e.Key == Key.Delete && Picked.Count > 0) { e.Handled = true; Delete(); }
        };

        _empty.Margin = new Thickness(8, 14, 8, 0);
        // The message sits over the list in the same Grid cell, so without this it would swallow
        // clicks meant for the rows.
        _empty.IsHitTestVisible = false;

        var body = new Grid();
        body.Children.Add(_list);
        body.Children.Add(_empty);

        _note.Margin = new Thickness(2, 10, 0, 0);

        var page = new DockPanel();
        // Docked parts are added before the card, so the card, as the DockPanel's last child,
        // fills the space left over.
        foreach (var (el, where) in new[] { ((UIElement)finder, Dock.Top), (actions, Dock.Top), (_note, Dock.Bottom) })
        {
            DockPanel.SetDock(el, where);
            page.Children.Add(el);
        }
        page.Children.Add(Kit.Card(body, 8));
        Content = page;
    }

    /// <summary>
    /// Builds a new list on each call, so callers take one copy and reuse it.
    /// </summary>
    List<Item> Picked => _list.SelectedItems.Cast<RowModel>().Select(r => r.Item).ToList();
    /// <summary>
    /// Null unless exactly one row is selected; actions for a single item rely on this.
    /// </summary>
    Item? One => _list.SelectedItems.Count == 1 ? ((RowModel)_list.SelectedItem!).Item : null;

    /// <summary>
    /// Clears any stale message so it is not shown on a fresh visit.
    /// </summary>
    public override void Shown() { _said = ""; Load(); }
    public override void Refresh() => Load();

    Filter Current()
    {
        var f = new Filter { Query = _search.Text, Type = _type, Limit = Most };
        // The bounds check skips an index that no longer fits _apps.
        if (_app.Selected > 0 && _app.Selected - 1 < _apps.Count) f.AppId = _apps[_app.Selected - 1].Id;

        // A 0 bound means open-ended; the `filtered` test in Load treats both bounds at 0 as no
        // date filter. "Last 7 days" starts 6 days before today's start, so today plus six earlier
        // days; "Older than 30 days" ends where "Last 30 days" begins.
        var today = Fmt.Ms(Fmt.Today);
        var day = 86_400_000L;
        (f.FromMs, f.ToMs) = _date.Selected switch
        {
            1 => (today, 0),
            2 => (today - day, today),
            3 => (today - 6 * day, 0),
            4 => (today - 29 * day, 0),
            5 => (0, today - 29 * day),
            _ => (0, 0),
        };
        return f;
    }

    void Load()
    {
        // The page is built up front, so do nothing before it is showing.
        if (!IsLoaded && !IsVisible) return;

        // Taken before _apps is rebuilt so the chosen app survives reordering. If that app has
        // gone, FindIndex gives -1 and the +1 lands on 0, "Any app".
        long appId = _app.Selected > 0 && _app.Selected - 1 < _apps.Count ? _apps[_app.Selected - 1].Id : 0;
        _apps = App.Data.Apps().Values.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        _app.SetOptions([.. new[] { "Any app" }, .. _apps.Select(a => a.Name)], appId == 0 ? 0 : _apps.FindIndex(a => a.Id == appId) + 1);

        _groups = App.Data.Groups();
        // Groups come first, then "New group…" at index _groups.Count and "Remove from its group"
        // one after it, which is the mapping AddToGroup uses.
        _group.SetOptions([.. _groups.Select(g => g.Name), "New group…", "Remove from its group"], -1);

        // The newest thousand, with a note when there are more, rather than pretending a long
        // list is all of it.
        var keep = Picked.Select(i => i.Id).ToHashSet();

        var f = Current();
        var items = App.Data.List(f);
        // Fewer than Most rows means the list is complete, so the extra Count query is only run at
        // the cap. Example: 1000 rows returned and Count gives 4200, so the note reads "Showing
        // the newest 1,000 of 4,200."
        long total = items.Count < Most ? items.Count : App.Data.Count(f);

        var rows = items.Select(i => new RowModel { Item = i }).ToList();
        _list.ItemsSource = rows;
        foreach (var r in rows.Where(r => keep.Contains(r.Item.Id))) _list.SelectedItems.Add(r);

        // Mirrors the defaults from Current, so only a real filter switches the empty message and
        // the " match." wording.
        bool filtered = f.Query.Trim() != "" || f.Type != FilterType.All || f.AppId != 0 || f.FromMs != 0 || f.ToMs != 0;
        _empty.Text = items.Count > 0 ? ""
            : filtered ? "Nothing in the history matches."
            : "Nothing copied yet. Whatever you copy from now on appears here.";

        string count = total > items.Count
            ? $"Showing the newest {Most:N0} of {total:N0}. Search or filter to narrow it down."
            : Fmt.Count(total, "item") + (filtered ? " match." : ".");
        _note.Text = (_said == "" ? "" : _said + "   ") + count + "  Double-click or Enter copies. Ctrl or Shift selects several.";
        _note.Foreground = _said == "" ? Kit.Faint : Kit.Dim;
        _said = "";

        Buttons();
    }

    /// <summary>
    /// Sets the message and reloads at once, rather than waiting for a later Load.
    /// </summary>
    void Say(string text) { _said = text; Load(); }

    void Buttons()
    {
        var picked = Picked;
        var one = picked.Count == 1 ? picked[0] : null;
        bool any = picked.Count > 0;

        _copy.IsEnabled = one != null;
        _plain.IsEnabled = one != null && one.Kind != Kind.Image;
        _pin.IsEnabled = _group.IsEnabled = _export.IsEnabled = _delete.IsEnabled = any;
        // The label reads "Unpin" only when every selected item is pinned; TogglePin uses the same
        // test, so the label matches what a click does.
        _pin.Content = any && picked.All(i => i.Pinned) ? "Unpin" : "Pin";
        _edit.IsEnabled = one != null && one.Kind == Kind.Text;
        _merge.IsEnabled = picked.Count >= 2 && picked.All(i => i.Kind != Kind.Image);
        _transform.IsEnabled = one != null && one.Kind != Kind.Image;

        // Files, images and text classified as a link can be opened; other text cannot.
        bool openable = one != null && (one.Kind is Kind.Files or Kind.Image || one.Kind == Kind.Text && one.Sub == Sub.Link);
        _quick.IsEnabled = openable;
        _quick.Content = one is null ? "Open" : one.Kind switch
        {
            Kind.Image => "View full size",
            Kind.Files => "Show in folder",
            _ when one.Sub == Sub.Link => "Open link",
            _ => "Open",
        };
        _savePicture.Visibility = one is { Kind: Kind.Image } ? Visibility.Visible : Visibility.Collapsed;

        _delete.Content = picked.Count > 1 ? $"Delete {picked.Count}" : "Delete";
    }

    void TogglePin()
    {
        var picked = Picked;
        if (picked.Count == 0) return;
        // A mixed selection gets pinned; only an all-pinned selection gets unpinned.
        App.Data.SetPinned(picked.Select(i => i.Id), !picked.All(i => i.Pinned));
        App.Bump();
    }

    void AddToGroup(int index)
    {
        var picked = Picked;
        if (picked.Count == 0) return;

        long group;
        // Indexes past the groups are "New group…" (index == count) and "Remove from its group"
        // (anything higher), which sets group 0.
        if (index < _groups.Count) group = _groups[index].Id;
        else if (index == _groups.Count)
        {
            var name = NameDialog.Ask(this, "New group", "A name for the group, such as Addresses or Email replies.");
            // A cancelled name dialog leaves everything unchanged.
            if (name is null) return;
            group = App.Data.AddGroup(name);
        }
        else group = 0;

        App.Data.SetGroup(picked.Select(i => i.Id), group);
        // Groups are read again so a group created just now is found by id.
        _said = group == 0 ? "Taken out of the group." : "Added to " + App.Data.Groups().FirstOrDefault(g => g.Id == group)?.Name + ". Snippets in a group never expire.";
        App.Bump();
    }

    void Edit()
    {
        // Only a single text item with stored content can be edited.
        if (One is not { Kind: Kind.Text } item || App.Data.Content(item.Id) is not { } c) return;
        var edited = EditDialog.Ask(this, "Edit item", item.Title, c.Text, c.Html != null || c.Rtf != null);
        if (edited is null) return;

        // The text is written only when it changed; the title is always written.
        if (edited.Value.Text != c.Text) App.Data.UpdateText(item.Id, edited.Value.Text);
        App.Data.SetTitle(item.Id, edited.Value.Title);
        App.Bump();
    }

    void Merge()
    {
        // Oldest first by Ts, with Id breaking ties, so the merged text reads in copy order.
        var picked = Picked.Where(i => i.Kind != Kind.Image).OrderBy(i => i.Ts).ThenBy(i => i.Id).ToList();
        if (picked.Count < 2) return;
        var text = picked
            .Select(i => App.Data.Content(i.Id)).Where(c => c != null)
            .Select(c => c!.Kind == Kind.Files ? string.Join("\r\n", c.Files) : c.Text.TrimEnd('\r', '\n'));
        var joined = string.Join("\r\n", text);

        // Size counts two bytes per char: "abc" gives 6.
        App.Data.Add(new NewItem { Kind = Kind.Text, Sub = Classify.Of(joined), Text = joined, Hash = Hashing.OfText(joined), Size = joined.Length * 2L });
        _said = $"Merged {picked.Count} items into a new one at the top. The originals are still here.";
        App.Bump();
    }

    void Export()
    {
        var picked = Picked;
        if (picked.Count == 0) return;
        if (!Kit.Confirm(this, "The export file is an ordinary, unencrypted file, so it can be opened on another PC. Anyone who gets the file can read what is in it.\n\n" +
                               $"Export {Fmt.Count(picked.Count, "item")}?")) return;

        var path = Kit.AskSave($"Stash export {DateTime.Now:yyyy-MM-dd}.stash.json", "Stash export (*.stash.json)|*.stash.json", ".json");
        if (path is null) return;

        // Say reloads straight away; a failed export shows its message in the note instead of
        // throwing.
        try { Say("Exported " + Fmt.Count(Exchange.Export(App.Data, picked, path), "item") + "."); }
        catch (Exception ex) { Say("Could not export: " + ex.Message); }
    }

    void Delete()
    {
        var picked = Picked;
        if (picked.Count == 0) return;
        // A single item is deleted without asking; several need confirmation.
        if (picked.Count > 1 && !Kit.Confirm(this, $"Delete these {picked.Count} items from the history? This cannot be undone.")) return;
        App.Data.Delete(picked.Select(i => i.Id));
        App.Bump();
    }

    void DeleteRange()
    {
        var picked = RangeDialog.Ask(this);
        if (picked is null) return;
        // The message reports how many items DeleteRange returns as removed.
        _said = "Deleted " + Fmt.Count(App.Data.DeleteRange(picked.Value.From, picked.Value.To, picked.Value.All), "item") + ".";
        App.Bump();
    }

    void Clear()
    {
        if (!Kit.Confirm(this, "Clear the whole history?\n\nEverything is deleted except pinned items and snippets in groups. This cannot be undone.\n\n" +
                               "(To delete those as well, use \"Delete everything\" on the Privacy page.)")) return;
        int removed = App.Data.ClearHistory();
        App.ClearQueue();
        _said = "Cleared " + Fmt.Count(removed, "item") + ". Pinned items and snippets were kept.";
        App.Bump();
    }
}
