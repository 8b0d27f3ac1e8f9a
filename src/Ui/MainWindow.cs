/*
 * A single main window pairs a sidebar of page names with one page at a time. Open is the path
 * that switches pages, rebuilds the sidebar and shows the window, and other code reaches it
 * through Kit.Navigate. Restrict narrows both the sidebar and Open's choices to the Licence page.
 * Closing only hides the window, so this instance and its pages last for the whole run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Stash.Ui;

/// <summary>The window: a sidebar naming the pages, and the page shown beside it.</summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Order matters: the first allowed page is the fallback when no title or previous page
    /// matches.
    /// </summary>
    private readonly PageBase[] _pages = [new HistoryPage(), new SnippetsPage(), new SettingsPage(), new PrivacyPage(), new LicencePage()];
    private readonly StackPanel _side = new() { Margin = new Thickness(10, 18, 10, 10) };
    private readonly Border _area = new() { Padding = new Thickness(24, 20, 24, 20) };
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private PageBase? _shown;
    private bool _licenceOnly;

    public MainWindow()
    {
        Title = "Stash";
        Width = 1100;
        Height = 740;
        MinWidth = 760;
        MinHeight = 480;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var side = new Border
        {
            Width = 190, Background = Kit.Side, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 0, 1, 0), Child = _side,
        };
        var dock = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        dock.Children.Add(side);
        dock.Children.Add(_area);
        Content = dock;

        Kit.Navigate = Open;
        // A hidden window skips the refresh; Open calls the page's Shown when the window comes
        // back.
        App.Changed += () => { if (IsVisible) _shown?.Refresh(); };
        SourceInitialized += (_, _) => Kit.TitleBar(this);
        Kit.ThemeChanged += () => Kit.TitleBar(this);
        // Stash goes on in the notification area; Quit is in the tray menu.
        Closing += (_, e) => { e.Cancel = true; Hide(); };
        Sidebar();
    }

    /// <summary>Brings the window up on the page of that title, or on the one it last showed.</summary>
    public void Open(string? title = null)
    {
        var allowed = _pages.Where(p => !_licenceOnly || p is LicencePage).ToList();
        // Open tries the title first, then the last page shown if it is still allowed, then the
        // first allowed page. Under a restriction a previously shown History page is filtered out,
        // so the Licence page is picked.
        var page = allowed.FirstOrDefault(p => p.Title == title) ?? allowed.FirstOrDefault(p => p == _shown) ?? allowed[0];

        // Both old parents are cleared first, because a WPF element can have only one parent and
        // the page may move between the scroll viewer and the border.
        _scroll.Content = null;
        _area.Child = null;
        if (page.Fills) _area.Child = page;
        else
        {
            _scroll.Content = page;
            _area.Child = _scroll;
        }
        _shown = page;
        Sidebar();

        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        page.Shown();
    }

    /// <summary>Without a licence the window holds the Licence page alone, and opens on it.</summary>
    public void Restrict(bool licenceOnly)
    {
        if (licenceOnly == _licenceOnly) return;
        _licenceOnly = licenceOnly;
        // Restricting opens and shows the window on the Licence page. Lifting the restriction only
        // rebuilds the sidebar and stays on the current page, without showing the window.
        if (licenceOnly) Open("Licence");
        else Sidebar();
    }

    private void Sidebar()
    {
        _side.Children.Clear();
        _side.Children.Add(Kit.T("Stash", 18, bold: true).Let(t => { t.Margin = new Thickness(12, 0, 0, 18); return t; }));
        foreach (var page in _pages.Where(p => !_licenceOnly || p is LicencePage))
        {
            var on = page == _shown;
            var row = new Border
            {
                Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 1, 0, 1),
                Background = on ? Kit.Selected : Brushes.Transparent, Cursor = Cursors.Hand,
                Child = Kit.T(page.Title, 13.5, on ? Kit.Accent : Kit.Fg, bold: on),
            };
            // The click goes through Open by title, so page titles must stay distinct.
            row.MouseLeftButtonUp += (_, _) => Open(page.Title);
            _side.Children.Add(row);
        }
    }
}
