/*
 * A two-column page: on the left, the groups as clickable rows; on the right, the items of the
 * selected group and the actions for them. Load rebuilds the whole page from App.Data. It keeps
 * the list selection by item id and picks a valid group. Actions write through App.Data and then
 * call App.Bump, except that export reports through Load directly. The field _said carries a
 * one-shot status message into the next Load, which shows it and then clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Stash.Core;

namespace Stash.Ui;

/// Snippets are the items deliberately put into a group.
public sealed class SnippetsPage : PageBase
{
	private readonly StackPanel _groupList;
	private readonly System.Windows.Controls.ListBox _list;
	private readonly TextBlock _note, _empty, _heading;
	private readonly System.Windows.Controls.Button _rename, _deleteGroup, _new, _edit, _copy, _remove, _delete, _exportGroup;

	/// <summary>
	/// This is a snapshot taken by the last Load. Current and Export read from it.
	/// </summary>
	private List<Group> _groups = new();
	/// <summary>
	/// This is the selected group id. A value of 0 means no group is selected.
	/// </summary>
	private long _group;
	/// <summary>
	/// This holds the one-shot status message. Load puts it in front of the hint and then empties
	/// it.
	/// </summary>
	private string _said = "";

	public override string Title => "Snippets";
	public override bool Fills => true;

	public SnippetsPage()
	{
		_groupList = new StackPanel();

		// Extended selection lets several rows be picked, for taking them out of the group,
		// deleting or exporting.
		_list = new System.Windows.Controls.ListBox { Style = (Style)System.Windows.Application.Current.FindResource("Rows"),
			ItemTemplate = RowView.Template(), SelectionMode = System.Windows.Controls.SelectionMode.Extended };
		_note = Kit.T("", 12, Kit.Faint, italic: true);
		_empty = Kit.T("", 13, Kit.Faint, italic: true);
		_heading = Kit.T("", 15, bold: true);

		_rename = Kit.Ghost("Rename", Rename);
		_deleteGroup = Kit.Ghost("Delete group…", DeleteGroup);
		_new = Kit.Btn("New snippet", NewSnippet);
		_edit = Kit.Ghost("Edit", Edit);
		_copy = Kit.Ghost("Copy", () => { var i = One; if (i != null) App.CopyItem(i.Id); });
		// Setting the group to 0 takes the picked items out of their group without deleting them.
		_remove = Kit.Ghost("Take out of group", () => { App.Data.SetGroup(Picked.Select(i => i.Id), 0); App.Bump(); });
		_delete = Kit.Danger("Delete", Delete);
		_exportGroup = Kit.Ghost("Export this group…", () => Export(false));

		// Left: the groups themselves.
		var left = new DockPanel();
		var newGroup = Kit.Ghost("New group", NewGroup); newGroup.Margin = new Thickness(0, 10, 0, 0);
		DockPanel.SetDock(newGroup, Dock.Bottom);
		left.Children.Add(newGroup);
		left.Children.Add(new ScrollViewer { Content = _groupList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

		_list.SelectionChanged += (_, _) => Buttons();
		_list.MouseDoubleClick += (_, _) => Edit();
		// Enter copies only when exactly one row is selected. Otherwise the key is left unhandled.
		_list.KeyDown += (_, e) => { if (e.Key == Key.Enter) { var i = One; if (i != null) { e.Handled = true; App.CopyItem(i.Id); } } };

		_empty.Margin = new Thickness(8, 14, 8, 0);
		// _empty lies over the list in the same grid cell. It ignores hit tests so that clicks
		// still reach the list.
		_empty.IsHitTestVisible = false;
		var well = new Grid();
		well.Children.Add(_list);
		well.Children.Add(_empty);

		var panel = Kit.Wrap(8, _new, _edit, _copy, _remove, _delete, _rename, _deleteGroup);
		var data = Kit.Wrap(8, _exportGroup, Kit.Ghost("Export all groups…", () => Export(true)),
			Kit.Ghost("Import…", Import));
		data.Margin = new Thickness(0, 10, 0, 0);

		_heading.Margin = new Thickness(0, 0, 0, 10);
		_note.Margin = new Thickness(2, 6, 0, 0);

		var right = new DockPanel();
		// DockPanel docks its children in the order they are added, and the last child fills the
		// space that is left. So the card is added after this loop: heading and buttons go on top,
		// the note goes at the very bottom, and the data buttons sit just above the note.
		foreach (var (e, dock) in new[] { ((UIElement)_heading, Dock.Top), (panel, Dock.Top), (_note, Dock.Bottom), (data, Dock.Bottom) })
		{
			DockPanel.SetDock(e, dock); right.Children.Add(e);
		}
		right.Children.Add(Kit.Card(well));

		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
		grid.ColumnDefinitions.Add(new ColumnDefinition());
		var box = Kit.Titled("Groups", left);
		box.Margin = new Thickness(0, 0, 16, 0);
		grid.Children.Add(box);
		Grid.SetColumn(right, 1);
		grid.Children.Add(right);
		Content = grid;
	}

	private List<Item> Picked => _list.SelectedItems.Cast<RowModel>().Select(r => r.Item).ToList();
	/// <summary>
	/// This is null unless exactly one row is selected.
	/// </summary>
	private Item? One => _list.SelectedItems.Count == 1 ? ((RowModel)_list.SelectedItem).Item : null;
	private Group? Current => _groups.FirstOrDefault(g => g.Id == _group);

	public override void Shown() => Load();
	public override void Refresh() => Load();

	private void Load()
	{
		_groups = App.Data.Groups();
		// If the selected group no longer exists, this falls back to the first group, or to 0 when
		// there are no groups.
		if (Current == null) _group = _groups.FirstOrDefault()?.Id ?? 0;

		_groupList.Children.Clear();
		foreach (var g in _groups)
		{
			long id = g.Id;
			bool sel = id == _group;
			var right = new DockPanel();
			var c = Kit.T(g.Count.ToString(), 11.5, sel ? Kit.Accent : Kit.Faint);
			DockPanel.SetDock(c, Dock.Right);
			right.Children.Add(c);
			right.Children.Add(Kit.T(g.Name, 13, sel ? Kit.Accent : Kit.Fg, bold: sel));

			var row = new Border
			{
				Padding = new Thickness(10, 7, 10, 7),
				CornerRadius = new CornerRadius(7),
				Background = sel ? Kit.Selected : System.Windows.Media.Brushes.Transparent,
				Child = right,
				Cursor = System.Windows.Input.Cursors.Hand,
				Margin = new Thickness(0, 1, 0, 1)
			};
			// A click sets the group and reloads. The rows are rebuilt, so the highlight moves to
			// the clicked group.
			row.MouseLeftButtonUp += (_, _) => { _group = id; Load(); };
			_groupList.Children.Add(row);
		}
		if (_groups.Count == 0) _groupList.Children.Add(Kit.Note("No groups yet."));

		var keep = Picked.Select(i => i.Id).ToHashSet();
		// When no group is selected, no query is made. Otherwise at most 2000 items are shown.
		var items = _group == 0 ? new List<Item>() : App.Data.List(new Filter { GroupId = _group, Limit = 2000 });
		var rows = items.Select(i => new RowModel { Item = i }).ToList();
		_list.ItemsSource = rows;
		foreach (var row in rows.Where(r => keep.Contains(r.Item.Id))) _list.SelectedItems.Add(row);

		_heading.Text = Current?.Name ?? "Snippets";
		// With no groups, this shows the introduction. With an empty group, it shows a hint.
		// Otherwise it is empty, so nothing covers the rows.
		_empty.Text = _groups.Count == 0
			? "Make a group to keep things you paste again and again: an address, bank details wording, a standard reply, a piece of code."
			: items.Count == 0 ? "This group is empty. Write a new snippet here, or select items on the History page and choose \"Add to group\"."
			: "";

		// For example, after an export "Exported 3 snippets." is followed by three spaces and the
		// hint, in the Dim colour. The next Load shows only the hint, in Faint.
		_note.Text = (_said == "" ? "" : _said + "   ")
			+ "In the pop-up list, press Tab to reach a group, or type / and the start of its name.";
		_note.Foreground = _said == "" ? Kit.Faint : Kit.Dim;
		_said = "";
		Buttons();
	}

	private void Buttons()
	{
		var picked = Picked;
		bool inGroup = Current != null;
		_new.IsEnabled = _rename.IsEnabled = _deleteGroup.IsEnabled = _exportGroup.IsEnabled = inGroup;
		// Only a single text item can be edited, which matches the Kind check in Edit.
		_edit.IsEnabled = picked.Count == 1 && picked[0].Kind == Kind.Text;
		_copy.IsEnabled = picked.Count == 1;
		_remove.IsEnabled = _delete.IsEnabled = picked.Count > 0;
	}

	private void NewGroup()
	{
		var name = NameDialog.Ask(this, "New group",
			"A name for the group, such as Addresses or Email replies.", "");
		if (name == null) return;
		// The new group's id becomes the selection.
		_group = App.Data.AddGroup(name);
		App.Bump();
	}

	private void Rename()
	{
		var g = Current;
		if (g == null || NameDialog.Ask(this, "Rename group",
			"The group's new name.", g.Name) is not { } name) return;
		App.Data.RenameGroup(g.Id, name);
		App.Bump();
	}

	private void DeleteGroup()
	{
		var g = Current;
		if (g == null) return;
		bool withItems = false;
		// An empty group is deleted without asking.
		if (g.Count > 0)
		{
			var w = Window.GetWindow(this);
			// Cancel is the default result. No leaves withItems false, so the group is deleted and
			// its items are kept.
			switch (System.Windows.MessageBox.Show(w,
				$"Delete the group \"{g.Name}\".\n\nDelete its {Fmt.Count(g.Count, "snippet")} too?\n\n"
				+ "Yes deletes them. No keeps them in the ordinary history, where they expire like anything else.",
				"Stash", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel))
			{
				case MessageBoxResult.Cancel: return;
				case MessageBoxResult.Yes: withItems = true; break;
			}
		}
		App.Data.DeleteGroup(g.Id, withItems);
		// This is reset so that Load selects the first remaining group.
		_group = 0;
		App.Bump();
	}

	private void NewSnippet()
	{
		var g = Current;
		if (g == null || EditDialog.Ask(this, "New snippet in " + g.Name) is not { } v) return;
		// The size counts two bytes per character: a 10-character text gives 20.
		App.Data.Add(new NewItem { Kind = Kind.Text, Sub = Classify.Of(v.Text), Text = v.Text, Hash = Hashing.OfText(v.Text),
			Size = v.Text.Length * 2L, GroupId = g.Id, Title = v.Title });
		App.Bump();
	}

	private void Edit()
	{
		var i = One;
		// This does nothing unless one text item is selected and its content can be read.
		if (i is not { Kind: Kind.Text } || App.Data.Content(i.Id) is not { } c) return;
		var v = EditDialog.Ask(this, "Edit snippet", i.Title, c.Text,
			hadRich: c.Html != null || c.Rtf != null);
		if (v is not { } edited) return;
		// The text is written only when it changed, but the title is always set.
		if (edited.Text != c.Text) App.Data.UpdateText(i.Id, edited.Text);
		App.Data.SetTitle(i.Id, edited.Title);
		App.Bump();
	}

	private void Delete()
	{
		var picked = Picked;
		if (picked.Count == 0 || !Kit.Confirm(this,
			"Delete " + Fmt.Count(picked.Count, "snippet") + "? This cannot be undone.", "Stash")) return;
		App.Data.Delete(picked.Select(i => i.Id));
		App.Bump();
	}

	private void Export(bool all)
	{
		// With all set, this exports the items of every group. Otherwise it exports the selected
		// rows, or the whole current group when nothing is selected. Each group is capped at
		// 100000 items.
		var items = all
			? _groups.SelectMany(g => App.Data.List(new Filter { GroupId = g.Id, Limit = 100000 })).ToList()
			: Picked.Count > 0 ? Picked : App.Data.List(new Filter { GroupId = _group, Limit = 100000 });
		if (items.Count == 0)
		{
			_said = "There is nothing to export.";
			Load();
			return;
		}
		// Stated before the box opens, so there is no surprise once the file exists.
		if (!Kit.Confirm(this,
			"The export file is an ordinary, unencrypted file, so it can be opened on another PC. "
			+ "Anyone who gets the file can read what is in it.\n\nExport " + Fmt.Count(items.Count, "snippet") + "?",
			"Stash"))
			return;
		string stem = all ? "Stash snippets" : "Stash " + (Current?.Name ?? "snippets");
		// Characters that are not allowed in file names become spaces, so a group named "A/B"
		// gives the stem "Stash A B".
		foreach (char c in System.IO.Path.GetInvalidFileNameChars()) stem = stem.Replace(c, ' ');
		// The suggested name is the stem, today's date as year-month-day, and .stash.json.
		var where = Kit.AskSave(stem + " " + DateTime.Now.ToString("yyyy-MM-dd") + ".stash.json",
			"Stash export (*.stash.json)|*.stash.json", ".json");
		if (where == null) return;
		// The count comes from what Exchange.Export returns. Any exception becomes the status
		// message instead.
		try { _said = "Exported " + Fmt.Count(Exchange.Export(App.Data, items, where), "snippet") + "."; }
		catch (Exception e) { _said = "Could not export: " + e.Message; }
		Load();
	}

	private void Import()
	{
		var file = Kit.AskOpen("Stash export (*.stash.json;*.json)|*.stash.json;*.json");
		if (file == null) return;
		try { _said = "Imported " + Fmt.Count(Exchange.Import(App.Data, file), "item") + "."; }
		catch (Exception e) { _said = "Could not import: " + (e is System.Text.Json.JsonException ? "this is not a Stash export file." : e.Message); }
		// This runs whether the import worked or failed.
		App.Bump();
	}
}
