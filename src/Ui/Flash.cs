/*
 * Shows a brief, borderless, always-on-top note centred near the bottom of the work area, and
 * hides it again when a timer runs out. Say sets the text, restarts the single timer, then shows
 * and places the window. Because the window sizes to its content, SizeChanged places it again once
 * layout has measured a new message. The native style bits can only be added once a window handle
 * exists, so they are set in SourceInitialized.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Stash.Core;

namespace Stash.Ui;

/// A small note at the bottom of the screen. It never takes the keyboard.
public sealed class Flash : Window
{
	private const int GwlExStyle = -20;
	private const int WsExNoActivate = 0x08000000, WsExToolWindow = 0x80, WsExTransparent = 0x20;

	// Light text of its own: the card stays dark whatever the theme.
	private readonly TextBlock _title = Kit.T("", 13.5, Kit.B(System.Windows.Media.Color.FromRgb(0xF1, 0xEE, 0xE8)), bold: true, wrap: true),
		_detail = Kit.T("", 12.5, Kit.B(System.Windows.Media.Color.FromRgb(0xA8, 0xA0, 0x93)), wrap: true);
	/// <summary>
	/// One timer is shared by every message, and its Tick hides the note.
	/// </summary>
	private readonly System.Windows.Threading.DispatcherTimer _end = new();

	public string Last { get; private set; } = "";

	public Flash()
	{
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = System.Windows.Media.Brushes.Transparent;
		Topmost = true; ShowInTaskbar = ShowActivated = Focusable = false;
		ResizeMode = ResizeMode.NoResize;
		SizeToContent = SizeToContent.WidthAndHeight;
		FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
		UseLayoutRounding = true;

		Content = new Border
		{
			Background = new System.Windows.Media.SolidColorBrush(
				System.Windows.Media.Color.FromArgb(242, 0x1a, 0x18, 0x15)),
			BorderBrush = new System.Windows.Media.SolidColorBrush(
				System.Windows.Media.Color.FromArgb(102, 242, 166, 59)),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(9),
			Padding = new Thickness(16, 10, 18, 11),
			MaxWidth = 460,
			Child = Kit.Stack(0, _title, _detail)
		};

		// Never activated, clicks pass through, and no taskbar or Alt+Tab entry.
		SourceInitialized += (_, _) =>
		{
			var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			Native.SetWindowLongPtr(h, GwlExStyle,
				Native.GetWindowLongPtr(h, GwlExStyle)
				| WsExNoActivate | WsExToolWindow | WsExTransparent);
		};
		SizeChanged += (_, _) => Place();

		_end.Tick += (_, _) => { _end.Stop(); Hide(); };
	}

	public void Say(string title, string detail = "", double seconds = 2.2)
	{
		// For example, Say("Copied", "3 lines") stores "Copied | 3 lines", while an empty detail
		// stores only the title.
		Last = detail == "" ? title : title + " | " + detail;
		_title.Text = title;
		_detail.Text = detail;
		_detail.Visibility = detail == "" ? Visibility.Collapsed : Visibility.Visible;
		// The timer is stopped before the new interval is set, so a message that arrives while
		// another is showing gets its full time.
		_end.Stop();
		_end.Interval = TimeSpan.FromSeconds(seconds);
		_end.Start();
		if (!IsVisible) Show();
		// This is also called when the note was already visible, because the new text may have
		// changed its width.
		Place();
	}

	private void Place()
	{
		var area = SystemParameters.WorkArea;
		Left = area.Left + (area.Width - ActualWidth) / 2;
		Top = area.Bottom - ActualHeight - 70;
	}
}
