/*
 * A base modal window lays out a body, a line for errors, and OK and Cancel buttons. The two
 * sealed subclasses fill the body with text boxes and offer a static Ask that builds the dialog,
 * shows it modally and reads the boxes only when OK closed it. OK sets DialogResult to true and
 * Cancel sets it to false; in WPF either assignment ends ShowDialog. Each subclass keeps OK
 * disabled while its required box is blank, checking once at construction and again on each edit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Stash.Ui;

/// <summary>A small modal window: a body the subclass fills, a line for what is wrong, OK and Cancel.</summary>
public class Dialog : Window
{
	protected readonly StackPanel Body = new();
	protected readonly Button Ok;
	protected readonly TextBlock Problem = Kit.T("", 12.5, Kit.Bad, wrap: true);

	protected Dialog(DependencyObject owner, string title, string ok, double width)
	{
		Title = title;
		Width = width;
		// Each subclass fixes the width; the height follows whatever the body holds.
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		Background = Kit.Bg;
		FontFamily = new FontFamily("Segoe UI");
		// GetWindow yields null when owner sits in no window, and then the dialog centres on the
		// screen instead.
		Owner = Window.GetWindow(owner);
		WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

		Ok = Kit.Btn(ok, () => DialogResult = true);
		// IsDefault makes Enter press OK, so Enter closes the dialog with a true result.
		Ok.IsDefault = true;
		var cancel = Kit.Ghost("Cancel", () => DialogResult = false);
		cancel.IsCancel = true;   // Esc
		// The error line starts collapsed, so it takes no room in the stack.
		Problem.Visibility = Visibility.Collapsed;

		var buttons = Kit.Row(10, Ok, cancel);
		buttons.HorizontalAlignment = HorizontalAlignment.Right;
		Content = new Border { Padding = new Thickness(22, 18, 12, 18), Child = Kit.Stack(16, Body, Problem, buttons) };
		SourceInitialized += (_, _) => Kit.TitleBar(this);
	}
}

/// <summary>Asks for a name, such as a group's.</summary>
public sealed class NameDialog : Dialog
{
	private readonly TextBox _name;

	private NameDialog(DependencyObject owner, string title, string prompt, string initial) : base(owner, title, "OK", 440)
	{
		_name = Kit.Box(390, initial);
		Body.Children.Add(Kit.Stack(10, Kit.T(prompt, 13, Kit.Dim, wrap: true), _name));
		_name.TextChanged += (_, _) => Ok.IsEnabled = _name.Text.Trim() != "";
		// The box got its text before the handler was attached, so the starting state is set here:
		// a blank initial name leaves OK disabled.
		Ok.IsEnabled = initial.Trim() != "";
		// Selecting all on load lets typing replace a suggested name at once.
		Loaded += (_, _) => { _name.Focus(); _name.SelectAll(); };
	}

	/// <returns>The name, trimmed, or null when cancelled.</returns>
	public static string? Ask(DependencyObject owner, string title, string prompt, string initial = "")
	{
		var d = new NameDialog(owner, title, prompt, initial);
		return d.ShowDialog() == true ? d._name.Text.Trim() : null;
	}
}

/// <summary>Writes or edits a text item and its title.</summary>
public sealed class EditDialog : Dialog
{
	private readonly TextBox _title, _text;

	private EditDialog(DependencyObject owner, string heading, string title, string text, bool hadRich) : base(owner, heading, "Save", 600)
	{
		_title = Kit.Box(550, title);
		_text = new TextBox
		{
			Text = text, Width = 550, Height = 240, AcceptsReturn = true, AcceptsTab = true,
			TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};
		Body.Children.Add(Kit.Stack(8, Kit.T("Title (optional)", 12.5, Kit.Dim), _title, Kit.T("Text", 12.5, Kit.Dim), _text));
		// Db.UpdateText keeps the text alone.
		if (hadRich) Body.Children.Add(Kit.Note("This item was copied with formatting. Saving keeps the text only.").Let(n => { n.Margin = new Thickness(0, 10, 0, 0); return n; }));
		// Only the text is required; a blank title still saves.
		_text.TextChanged += (_, _) => Ok.IsEnabled = !string.IsNullOrWhiteSpace(_text.Text);
		Ok.IsEnabled = !string.IsNullOrWhiteSpace(text);
		Loaded += (_, _) => _text.Focus();
	}

	/// <returns>The title and the text, or null when cancelled.</returns>
	public static (string Title, string Text)? Ask(DependencyObject owner, string heading, string title = "", string text = "", bool hadRich = false)
	{
		var d = new EditDialog(owner, heading, title, text, hadRich);
		// Unlike the name dialog, neither box is trimmed here.
		return d.ShowDialog() == true ? (d._title.Text, d._text.Text) : null;
	}
}
