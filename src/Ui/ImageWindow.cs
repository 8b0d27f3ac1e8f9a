using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Stash.Core;

namespace Stash.Ui;

/// <summary>A picture item, at real size, without making the window bigger than the screen.</summary>
public sealed class ImageWindow : Window
{
	public ImageWindow(Item item)
	{
		Title = $"Stash  ·  picture, {item.W} × {item.H}";
		Background = Kit.Bg;
		var area = SystemParameters.WorkArea;
		// Uses the main window's scaling, or this window's when there is no main window.
		var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow ?? this);

		// the picture's own pixels divided by the screen's scaling are the right size in this window's units
		Width = Math.Clamp(item.W / dpi.DpiScaleX + 60, 420, area.Width * 0.9);
		// For example, 1920 pixels at 150% is 1280 units, plus 60 is 1340, kept between 420 and
		// 90% of the work area.
		Height = Math.Clamp(item.H / dpi.DpiScaleY + 130, 320, area.Height * 0.9);
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		FontFamily = new FontFamily("Segoe UI");

		var source = Media.Load(item.Image);
		var shown = new Image { Source = source, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		// Sized in device pixels, so one picture pixel is one screen pixel. A missing file skips
		// this step.
		if (source != null) { shown.Width = source.PixelWidth / dpi.DpiScaleX; shown.Height = source.PixelHeight / dpi.DpiScaleY; }
		shown.Stretch = Stretch.Uniform;  // bounded by the scroll viewer

		var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 14, 10) };
		bar.Children.Add(Kit.Btn("Copy", () => App.CopyItem(item.Id)));
		var save = Kit.Ghost("Save as a file…", () => SavePicture(item));
		save.Margin = new Thickness(10, 0, 0, 0);
		bar.Children.Add(save);

		var outer = new DockPanel();
		DockPanel.SetDock(bar, Dock.Bottom);
		outer.Children.Add(bar);
		outer.Children.Add(source == null
			? Kit.T("This picture's file is missing from the history folder.", 13, Kit.Dim, false, false)
			: new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = shown, Padding = new Thickness(12) });

		Content = outer;
		SourceInitialized += (_, _) => Kit.TitleBar(this);
		PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
	}

	/// <summary>Asks where to save a picture, so one stored as a bitmap goes out somewhere that opens.</summary>
	/// <returns>True if it was written.</returns>
	public static bool SavePicture(Item item)
	{
		var bytes = Media.LoadPng(item.Image);
		// Without a picture, nothing is asked and false comes back.
		if (bytes == null) return false;
		var path = Kit.AskSave($"Picture {Fmt.Local(item.Ts):yyyy-MM-dd HHmm}.png", "PNG picture (*.png)|*.png", ".png");
		if (path == null) return false;
		// A failed write is logged and reported as false, so the caller says nothing.
		try { System.IO.File.WriteAllBytes(path, bytes); return true; }
		catch (Exception x) { Log.Write("Save picture: " + x.Message); return false; }
	}
}
