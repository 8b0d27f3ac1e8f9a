using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Stash.Core;

namespace Stash.Ui;

/// <summary>Colors and widgets shared by every view — the single aesthetic of the app.</summary>
public static class Kit
{
    public static Action<string>? Navigate;

    // The palette. One accent (amber); text does the rest. Swapped in place by Apply() —
    // resources are referenced dynamically, so flipping them repaints everything without a
    // single control knowing.
    public static readonly SolidColorBrush Bg = new();
    public static readonly SolidColorBrush Side = new();
    public static readonly SolidColorBrush Panel = new();
    public static readonly SolidColorBrush Panel2 = new();
    public static readonly SolidColorBrush Line = new();
    public static readonly SolidColorBrush Fg = new();
    public static readonly SolidColorBrush Dim = new();
    public static readonly SolidColorBrush Faint = new();
    public static readonly SolidColorBrush Accent = new();
    public static readonly SolidColorBrush Good = new();
    public static readonly SolidColorBrush Watch = new();
    public static readonly SolidColorBrush Bad = new();
    public static readonly SolidColorBrush Grey = new();
    public static readonly SolidColorBrush Hover = new();
    public static readonly SolidColorBrush Selected = new();

    /// <summary>
    /// Starts true to match the static constructor's Apply(true); TitleBar reads it.
    /// </summary>
    public static bool IsDark { get; private set; } = true;

    /// <summary>Each resource key with its brush and its dark and light colours. Apply() repaints
    /// every instance in place, so controls already on screen follow the theme too.</summary>
    static readonly (string Key, SolidColorBrush Instance, string Dark, string Light)[] Palette =
    {
        ("Bg", Bg, "#11100E", "#F6F4F0"),
        ("Side", Side, "#161512", "#FCFBF9"),
        ("Panel", Panel, "#1C1A17", "#FFFFFF"),
        ("Panel2", Panel2, "#28251F", "#ECE8E1"),
        ("Line", Line, "#353128", "#DDD7CC"),
        ("Fg", Fg, "#F1EEE8", "#1D1A15"),
        ("Dim", Dim, "#A8A093", "#625B4F"),
        ("Faint", Faint, "#787165", "#918979"),
        ("Accent", Accent, "#F2A63B", "#B0680A"),
        ("Good", Good, "#3CCB7F", "#1A9A57"),
        ("Watch", Watch, "#F0B429", "#B37400"),
        ("Bad", Bad, "#E5534B", "#C93B34"),
        ("Grey", Grey, "#7C766B", "#9A9488"),
        ("Hover", Hover, "#221F1A", "#F0ECE5"),
        ("Selected", Selected, "#33291A", "#FBEBD0"),
        // Derived values, set on the application only.
        ("OnAccent", null!, "#1F1300", "#FFFFFF"),
        ("AccentHover", null!, "#FFBE63", "#C97A12"),
        // The fill inputs sit on top of panels, so each needs its own surface.
        ("Input", null!, "#11100E", "#FFFFFF"),
        ("Thumb", null!, "#453F34", "#C9C2B5"),
    };

    /// <summary>The monospace face.</summary>
    public static readonly FontFamily Mono = new("Consolas");

    /// <summary>
    /// On first use of Kit, Application.Current may still be null, so only the shared brushes get
    /// painted. These brushes are not frozen, so they belong to the thread that first touches Kit.
    /// </summary>
    static Kit() => Apply(true);

    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (key, instance, dk, lt) in Palette)
        {
            var color = (Color)ColorConverter.ConvertFromString(dark ? dk : lt)!;
            if (instance is not null) instance.Color = color;          // paints everything already live
            // Frozen brushes cannot change colour, so the resource entry is replaced with a new
            // brush on every switch, while the shared instances are edited in place.
            if (Application.Current is not null)                        // brand-new controls after this
                Application.Current.Resources[key] = B(color);
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>Raised after the palette has been switched.</summary>
    public static event Action? ThemeChanged;

    /// <summary>
    /// "dark" and "light" are taken literally. Any other string follows Windows, and if that
    /// setting cannot be read, dark wins.
    /// </summary>
    public static void ApplyTheme(string theme)
        => Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    static bool SystemIsLight()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a missing value or a non-integer value all count as not light.
            return key?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// The result is frozen and is not in Palette, so it keeps the colour it was given and does not
    /// follow a later Apply.
    /// </summary>
    public static SolidColorBrush B(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    public static SolidColorBrush Alpha(SolidColorBrush b, byte a)
    {
        var c = b.Color;
        return B(Color.FromArgb(a, c.R, c.G, c.B));
    }

    /// <summary>An icon from the Segoe MDL2 Assets font.</summary>
    public static TextBlock Glyph(string glyph, double size, Brush? fg = null)
        => new()
        {
            Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
            Foreground = fg ?? Fg, VerticalAlignment = VerticalAlignment.Center,
        };

    public static TextBlock T(string text, double size = 13, Brush? fg = null, bool bold = false,
        bool wrap = false, bool italic = false, bool center = false)
        => new()
        {
            Text = text, FontSize = size, Foreground = fg ?? Fg,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
            // Wrap when the text is the message itself, ellipsize when it is a label.
            // An italic or centred text is always a message.
            TextTrimming = wrap || italic || center ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextWrapping = wrap || italic || center ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };

    /// <summary>Hands a value to a function inline: for setting up a control where it is built.</summary>
    public static R Let<V, R>(this V value, Func<V, R> f) => f(value);

    public static TextBlock Note(string text) => T(text, 12, Faint, wrap: true);

    /// <summary>Small uppercase label above a group of controls.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 11, Foreground = Dim,
        FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10),
    };

    public static Border Card(UIElement child, double pad = 16)
        => new()
        {
            Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(pad), Child = child,
        };

    public static Border Titled(string title, UIElement body)
        => Card(new StackPanel { Children = { Caption(title), body } });

    /// <summary>A vertical stack with uniform gaps between children.</summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (int i = 0; i < kids.Length; i++)
        {
            // The gap is added to the child's existing top margin, so passing the same element to
            // Stack twice doubles it. Children that are not FrameworkElements get no gap.
            if (i > 0 && kids[i] is FrameworkElement f)
                f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>A horizontal strip of centred crumbs with gaps — for single-line text and controls.</summary>
    public static StackPanel Row(double gap, params object[] parts)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var p in parts)
        {
            // Each part must be a FrameworkElement or a string; anything else throws
            // InvalidCastException here.
            var f = p as FrameworkElement ?? T((string)p);
            f.VerticalAlignment = VerticalAlignment.Center;
            // The part's own margin is replaced, not added to, and the last part gets a trailing
            // gap too.
            f.Margin = new Thickness(0, 0, gap, 0);
            s.Children.Add(f);
        }
        return s;
    }

    /// <summary>A wrapping row of equal parts, with gaps between them — for chip groups and button bars.</summary>
    public static WrapPanel Wrap(double gap, params FrameworkElement[] parts)
    {
        var w = new WrapPanel();
        foreach (var f in parts)
        {
            f.VerticalAlignment = VerticalAlignment.Center;
            // Right and bottom gaps on every part space both neighbouring items and wrapped lines.
            f.Margin = new Thickness(0, 0, gap, gap);
            w.Children.Add(f);
        }
        return w;
    }

    public static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text };
        b.Click += (_, _) => click();
        return b;
    }
    public static Button Ghost(string text, Action click)
    {
        var b = Btn(text, click);
        b.Style = (Style)Application.Current.FindResource("Ghost");
        return b;
    }
    public static Button Danger(string text, Action click)
    {
        var b = Btn(text, click);
        b.Style = (Style)Application.Current.FindResource("Danger");
        return b;
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>A dot of the theme's state colour — green good, amber a risk, red broken.</summary>
    public static System.Windows.Shapes.Ellipse Dot(Brush fill, double size = 10) => new()
    {
        Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A pill row bound to an integer: exactly one is chosen.</summary>
    public static StackPanel Pills((string label, int value)[] options, int initial, Action<int> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per row keeps two pill rows in the same window from unchecking each
        // other.
        var group = Guid.NewGuid().ToString();                 // each segmented control is its own
        foreach (var (label, value) in options)
        {
            var b = new RadioButton
            {
                Content = label, Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group, IsChecked = value == initial, Tag = value,
            };
            // Checked fires whenever IsChecked turns true, including from SetPill. The initial
            // check is set in the initializer before this handler is attached, so building the row
            // never calls pick.
            b.Checked += (_, _) => pick(value);
            row.Children.Add(b);
        }
        return row;
    }

    public static void SetPill(StackPanel pills, int value)
    {
        // Setting IsChecked raises Checked, so pick runs for the new value just as if it were
        // clicked. A value that matches no pill leaves the row unchanged.
        foreach (var b in pills.Children.OfType<RadioButton>())
            if (b.Tag is int v && v == value) b.IsChecked = true;
    }

    public static CheckBox Check(string text, Action<bool>? changed = null)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            Foreground = Fg, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Click fires on user toggles by mouse or keyboard but not when IsChecked is set in code,
        // so loading a value does not echo back through changed.
        if (changed is not null) box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    /// <summary>An accent-coloured inline action.</summary>
    public static TextBlock Link(string text, Action click)
    {
        var t = T(text, 12.5, Accent, bold: true);
        t.Cursor = Cursors.Hand;
        // Handled keeps the click from also reaching a clickable parent.
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return t;
    }

    public static TextBox Box(double width, string text = "")
        => new() { Width = width, Text = text, VerticalContentAlignment = VerticalAlignment.Center };

    /// <summary>A small label on a faint tint of its own colour.</summary>
    public static Border Tag(string text, SolidColorBrush color) => new()
    {
        Background = Alpha(color, 38),
        CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2, 7, 2),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = color },
    };

    public static void ForgetPictures() { Icons.Clear(); Thumbs.Clear(); }

    static readonly Dictionary<long, ImageSource?> Icons = new();

    public static System.Windows.FrameworkElement? AppIcon(SourceApp? app, double size = 16)
    {
        if (app is null) return null;                          // "copied from an unknown app" — say nothing
        if (!Icons.TryGetValue(app.Id, out var src))
            src = app.Icon is { Length: > 0 } ? Media.FromPng(app.Icon) : null;
        // A null is stored too, so an app without a usable icon is decoded only once until
        // ForgetPictures.
        Icons[app.Id] = src;                                   // remember the miss too

        System.Windows.FrameworkElement el;
        if (src is not null)
        {
            var img = new System.Windows.Controls.Image { Width = size, Height = size, Source = src };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(img,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            el = img;
        }
        else
        {
            // When the app has no icon: the first letter of the name.
            el = new Border
            {
                Width = size, Height = size, CornerRadius = new CornerRadius(size / 4), Background = Grey,
                Child = new TextBlock
                {
                    Text = app.Name.Length > 0 ? app.Name[..1].ToUpperInvariant() : "?",
                    FontSize = size * 0.6, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
        }
        el.ToolTip = "Copied from " + app.Name;
        return el;
    }

    /// In memory and bounded: a UI cache over the images folder, which ForgetPictures drops all at once.
    static readonly Dictionary<string, System.Windows.Media.ImageSource?> Thumbs = new();

    public static System.Windows.Media.ImageSource? Thumb(string name)
    {
        // An empty name is answered before the cache and is never stored.
        if (name == "") return null;
        if (Thumbs.TryGetValue(name, out var s)) return s;
        // Dropping everything once the count passes 300 caps the cache at 301 entries without
        // tracking which were used.
        if (Thumbs.Count > 300) Thumbs.Clear();
        return Thumbs[name] = Media.LoadThumb(name);          // a miss is remembered as a miss
    }

    /// <returns>the chosen filename, or null</returns>
    public static string? AskSave(string name, string filter, string ext)
    {
        var d = new SaveFileDialog { FileName = name, Filter = filter, DefaultExt = ext };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static string? AskOpen(string filter)
    {
        var d = new OpenFileDialog { Filter = filter };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>
    /// No is the default button, so pressing Enter on the warning does not confirm.
    /// </summary>
    public static bool Confirm(DependencyObject from, string question, string title = "Stash")
        => System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(from), question, title,
           System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
           System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

    /// <summary>Open a path or URL with the shell.</summary>
    public static void Open(string target)
    {
        try
        {
            // UseShellExecute lets URLs and documents open in their default handler. The returned
            // Process is disposed at once, since nothing waits on it.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so that a bad path never breaks the calling view.
            Log.Write("Open: " + ex.Message);
        }
    }

    public static void Reveal(string path)
    {
        try
        {
            // If the path is gone, its folder is opened instead when that folder exists; otherwise
            // nothing happens.
            if (File.Exists(path) || Directory.Exists(path))
                Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose();
            else if (Path.GetDirectoryName(path) is { } dir && Directory.Exists(dir))
                Open(dir);
        }
        catch (Exception ex)
        {
            Log.Write("Reveal: " + ex.Message);
        }
    }

    /// <summary>Make the OS window chrome match the app — otherwise the title bar stays white
    /// in dark mode.</summary>
    public static void TitleBar(System.Windows.Window window)
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // No handle exists until the window's source is created, so an earlier call does
            // nothing.
            if (hwnd == IntPtr.Zero) return;
            int dark = IsDark ? 1 : 0;
            // 20 since 1809, the old private 19; Win7/8 refuse both.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
        }
        catch { }
    }
}

/// <summary>The choices of Settings.Theme, as SettingsPage's pills number them.</summary>
public enum Theme { System, Light, Dark }

/// <summary>A pulldown-free picker: a chip that shows a popup of items when pressed.</summary>
public sealed class Picker : Border
{
    readonly TextBlock _text = Kit.T("", 12.5);
    readonly System.Windows.Controls.Primitives.Popup _popup;
    string[] _options = Array.Empty<string>();
    readonly string _prompt;

    public bool Action;                                   // a command, not a selection — see Select()
    public int Selected { get; private set; } = -1;
    public event Action<int>? Picked;

    public Picker(double width = 150, string prompt = "Choose…")
    {
        _prompt = prompt;
        Width = width;
        Background = Kit.Panel2; CornerRadius = new CornerRadius(7);
        Padding = new Thickness(11, 7, 9, 7); Cursor = Cursors.Hand;
        var chev = new TextBlock { Text = "\uE70D" /* ChevronDown */, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 9, Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center };
        var dock = new DockPanel();
        DockPanel.SetDock(chev, Dock.Right); dock.Children.Add(chev); dock.Children.Add(_text);
        Child = dock;
        _text.Text = prompt;
        _popup = new System.Windows.Controls.Primitives.Popup
        {
            StaysOpen = false, AllowsTransparency = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, VerticalOffset = 4,
            PlacementTarget = this,
        };
        MouseLeftButtonUp += (_, e) => { e.Handled = true; if (IsEnabled) Open(); };
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.4;
    }

    public void SetOptions(IEnumerable<string> options, int selected = -1)
    {
        // Copied into an array, so later changes to the source do not reach the popup.
        _options = options.ToArray();
        Select(selected);
    }

    /// A command picker shows its prompt and never reads a selection.
    public void Select(int index)
    {
        // Any out-of-range index, including any index into an empty list, becomes -1 and the chip
        // shows the prompt.
        Selected = index >= 0 && index < _options.Length ? index : -1;
        _text.Text = Action || Selected < 0 ? _prompt : _options[Selected];
    }

    void Open()
    {
        // Rebuilt on every open, so options set since the last open appear.
        var panel = new StackPanel();
        for (int i = 0; i < _options.Length; i++)
        {
            // Every iteration's closure shares the loop variable. Without this copy, each item
            // would report the final i, which is _options.Length.
            int index = i;
            var item = new Border
            {
                Padding = new Thickness(10, 6, 14, 6), CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent, Child = Kit.T(_options[i], 12.5), Cursor = Cursors.Hand,
            };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            // Close first, then update the chip, then raise Picked, so handlers already see the
            // new Selected.
            item.MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = false; Select(index); Picked?.Invoke(index); };
            panel.Children.Add(item);
        }
        if (_options.Length == 0)
            panel.Children.Add(new Border { Padding = new Thickness(10, 6, 14, 6), Child = Kit.T("Nothing to choose from yet", 12.5, Kit.Faint) });

        // MinWidth keeps the popup at least as wide as the chip. StaysOpen false closes it on any
        // click outside.
        _popup.Child = new Border
        {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(4), MinWidth = ActualWidth,
            MaxHeight = 340,
            Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        _popup.IsOpen = true;
    }
}

/// <summary>One sidebar page.</summary>
public abstract class PageBase : System.Windows.Controls.UserControl
{
    public abstract string Title { get; }

    /// <summary>Drop derived state and re-read.</summary>
    public virtual void Refresh() { }

    /// <summary>Called when the page is shown — the moment anything expensive belongs.</summary>
    public virtual void Shown() { }

    /// <summary>Whether the page wants the window's scroll viewer removed — for a page with its
    /// own (a list).</summary>
    public virtual bool Fills => false;
}
