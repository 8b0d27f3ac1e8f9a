/*
 * A modal dialog that picks a time range to delete from the history. Edits to either box, the
 * checkbox, and the preset links all end in Count. Count parses both times, stores the range in
 * _range as milliseconds, shows how many items would go, and enables OK only when at least one
 * would. Ask shows the dialog and returns the last stored range with the checkbox state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Stash.Core;

namespace Stash.Ui;

/// <summary>Delete a time range.</summary>
public sealed class RangeDialog : Dialog
{
	/// <summary>
	/// Null whenever the boxes don't hold a valid range, so Ask then returns null even if OK was
	/// somehow accepted.
	/// </summary>
	private (long From, long To)? _range;

	// one format in the code, one hint on screen
	private const string Format = "yyyy-MM-dd HH:mm";

	private readonly TextBox _from = Kit.Box(170, "");
	private readonly TextBox _to = Kit.Box(170, "");
	private readonly CheckBox _all = Kit.Check("Also delete pinned items and snippets copied in that time", null);
	private readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim, false, true);

	private RangeDialog(DependencyObject from) : base(from, "Delete a range", "Delete", 520)
	{
		// Taken once, so the presets are relative to when the dialog opened, not when a link is
		// clicked.
		var now = DateTime.Now;

		var content = Kit.Stack(12, Kit.T("Delete everything copied between two moments. Pinned items and snippets are kept unless you tick the box.", 13, Kit.Dim, false, true),
			Kit.Row(10, "From", _from, "to", _to),
			Kit.Row(16,
				Kit.Link("Last hour", () => Dates(now.AddHours(-1), now.AddMinutes(1))),
				Kit.Link("Today", () => Dates(now.Date, now.AddMinutes(1))),
				Kit.Link("Yesterday", () => Dates(now.Date.AddDays(-1), now.Date)),
				Kit.Link("Older than 7 days", () => Dates(new DateTime(2000, 1, 1), now.Date.AddDays(-7))),
				Kit.Link("Older than 30 days", () => Dates(new DateTime(2000, 1, 1), now.Date.AddDays(-30)))),
			_all, _count);
		Body.Children.Add(content);

		_from.TextChanged += (_, _) => Count();
		_to.TextChanged += (_, _) => Count();
		_all.Checked += (_, _) => Count();
		_all.Unchecked += (_, _) => Count();

		// The presets end a minute past now because Format drops seconds; without that, items
		// copied in the current minute would fall outside the range. This call also sets the count
		// text and OK state before the dialog is shown.
		Dates(now.AddHours(-1), now.AddMinutes(1));
	}

	/// <summary>
	/// A date alone is accepted and means midnight, so "2026-10-01" reads as 2026-10-01 00:00.
	/// </summary>
	private static bool Read(string text, out DateTime when)
		=> DateTime.TryParseExact(text.Trim(), [Format, "yyyy-MM-dd"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out when);

	private void Count()
	{
		_range = null;
		Problem.Visibility = Visibility.Collapsed;
		// An end equal to or before the start counts as invalid.
		if (!Read(_from.Text, out var a) || !Read(_to.Text, out var b) || b <= a)
		{
			_count.Text = "Write both times as year-month-day hour:minute, for example 2026-10-01 09:30, with the second one later than the first.";
			Ok.IsEnabled = false;
			return;
		}

		_range = (Fmt.Ms(a), Fmt.Ms(b));
		var total = App.Data.Count(new Filter { FromMs = _range.Value.From, ToMs = _range.Value.To });
		// When the box is ticked, nothing is kept; otherwise, for example, total 10 with 3 kept
		// reports 7 to delete and 3 kept.
		var kept = _all.IsChecked == true ? 0 : App.Data.CountKept(_range.Value.From, _range.Value.To);
		_count.Text = total - kept == 0 ? "Nothing to delete in that time."
			: Fmt.Count(total - kept, "item") + " will be deleted." + (kept > 0 ? " " + Fmt.Count(kept, "pinned item or snippet", "pinned items and snippets") + " will be kept." : "");
		Ok.IsEnabled = total - kept > 0;
	}

	/// <returns>The range and whether to include pinned ones, or null.</returns>
	public static (long From, long To, bool All)? Ask(DependencyObject from)
	{
		var d = new RangeDialog(from);
		// The range is returned only when the dialog closed with true and the last Count
		// succeeded.
		return d.ShowDialog() == true && d._range is { } r ? (r.From, r.To, d._all.IsChecked == true) : null;
	}

	/// <summary>
	/// Both boxes are written in Format so Read parses them back. The final Count recomputes once
	/// both are set.
	/// </summary>
	private void Dates(DateTime from, DateTime to)
	{
		_from.Text = from.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);
		_to.Text = to.ToString(Format, System.Globalization.CultureInfo.InvariantCulture);
		Count();
	}
}
