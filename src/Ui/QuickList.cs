/*
 * A borderless, topmost popup lists stored clipboard items for a target window, narrows them by
 * typed text, by tab or by a slash-typed group name, and pastes the chosen one back. Open
 * remembers the target, resets to History, rebuilds the tabs and rows, places itself near the
 * anchor point and takes focus. Reload is the hub: Parse turns the search box into a group id and
 * query, and the list fills from App.Data.List. While _transforming is set, the list holds
 * transform rows instead, and typing and App.Changed no longer reload. Keys are caught in OnKey
 * before the search box sees them, and Choose hides the window and hands the item, target, plain
 * flag and optional transform to App.PasteItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Stash.Core;

namespace Stash.Ui;

public sealed class QuickList : Window
{
    TextBox _search = new()
    {
        FontSize = 14,
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        Foreground = Kit.Fg,
        CaretBrush = Kit.Fg,
        VerticalContentAlignment = VerticalAlignment.Center,
        Template = null,
    };
    /// <summary>
    /// Not focusable, so keyboard focus stays in the search box and OnKey moves the selection
    /// through Move.
    /// </summary>
    ListBox _list = new() { Style = (Style)Application.Current.FindResource("Rows"), ItemTemplate = RowView.Template(), Focusable = false };
    StackPanel _tabs = new() { Orientation = Orientation.Horizontal };
    ScrollViewer _tabScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
    TextBlock _hint = Kit.T("", 11, Kit.Faint);
    TextBlock _state = Kit.T("", 11.5, Kit.Watch, bold: true);
    TextBlock _empty = Kit.T("", 12.5, Kit.Faint, center: true);

    public nint Target => _target;

    const string ItemsHint = "Enter paste  ·  Shift+Enter plain text  ·  1–9 quick paste  ·  Tab groups  ·  Esc close\n"
        + "Ctrl+T transform  ·  Ctrl+P pin  ·  Ctrl+Q queue  ·  Ctrl+O open  ·  Del delete  ·  / group";
    const string TransformHint = "Enter or 1–8 pastes the changed text  ·  Esc back";

    /// <summary>
    /// Handle of the window that receives the paste; Open never overwrites it with this window's
    /// own handle.
    /// </summary>
    nint _target;
    List<Group> _groups = new();
    /// <summary>
    /// SetTab wraps it into 0 to 1 + group count.
    /// </summary>
    int _tab = 0; // 0 history, 1 pinned, then groups
    /// <summary>
    /// Non-null while the list shows transforms for this item; Choose applies the picked transform
    /// to it rather than to a row's item.
    /// </summary>
    Item? _transforming;
    /// <summary>
    /// While true, the Deactivated handler does not hide the window.
    /// </summary>
    bool _busy;

    public QuickList()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 500;
        Height = 480;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Title = "Stash list";

        // A TextBox needs a part named PART_ContentHost to host its text; a template with only
        // that part draws no default border or background.
        _search.Template = new ControlTemplate(typeof(TextBox))
        {
            VisualTree = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" },
        };

        var glass = Kit.Glyph("\uE721", 14, Kit.Dim);
        glass.Margin = new Thickness(2, 0, 10, 0);
        var row = new DockPanel { Margin = new Thickness(14, 12, 14, 8) };
        DockPanel.SetDock(glass, Dock.Left);
        DockPanel.SetDock(_state, Dock.Right);
        _state.VerticalAlignment = VerticalAlignment.Center;
        _state.Margin = new Thickness(10, 0, 0, 0);
        row.Children.Add(glass);
        row.Children.Add(_state);
        row.Children.Add(_search);

        _tabScroll.Content = _tabs;
        _tabScroll.Margin = new Thickness(12, 0, 12, 6);

        var rule = new Border { Height = 1, Background = Kit.Line };

        _hint.Margin = new Thickness(14, 7, 14, 9);
        _hint.TextTrimming = TextTrimming.CharacterEllipsis;
        _hint.LineHeight = 16;
        _empty.Margin = new Thickness(18, 22, 18, 0);
        _empty.IsHitTestVisible = false;
        _list.Margin = new Thickness(8, 6, 4, 2);

        var panel = new DockPanel();
        // The docked parts go in before the body, because a DockPanel gives its last child the
        // space that is left over.
        foreach (var (c, d) in new[] { ((UIElement)row, Dock.Top), (_tabScroll, Dock.Top), (rule, Dock.Top), (_hint, Dock.Bottom) })
        {
            DockPanel.SetDock(c, d);
            panel.Children.Add(c);
        }
        // The Grid lays the empty-state message over the list; since it is not hit-test visible,
        // clicks still reach the rows.
        var body = new Grid();
        body.Children.Add(_list);
        body.Children.Add(_empty);
        panel.Children.Add(body);

        var card = new Border
        {
            Margin = new Thickness(10),
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Child = panel,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.35, Color = Colors.Black },
        };
        Content = card;

        // Only outside transform mode, so typing does not replace the transform rows.
        _search.TextChanged += (_, _) => { if (_transforming is null) Reload(); };
        PreviewKeyDown += OnKey;
        Deactivated += (_, _) => { if (!_busy) Hide(); };
        // Finds the ListBoxItem under the clicked element and pastes its row; Shift held means
        // plain text, as with Shift+Enter.
        _list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(_list, (DependencyObject)e.OriginalSource) is ListBoxItem lbi
                && lbi.DataContext is RowModel model)
            {
                e.Handled = true;
                Choose(model, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            }
        };

        // Refreshes only when visible and not transforming, so hidden or transform views are left
        // as they are.
        App.Changed += () => { if (IsVisible && _transforming is null) Reload(); };
    }

    /// <summary>Build the window now, so the first hotkey is immediate.</summary>
    public void WarmUp()
    {
        if (!Licensing.Full) return;
        // Creates the native window without showing it.
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        _groups = App.Data.Groups();
        Tabs();
        Reload();
        // Lay it out fully, so the first open has no pop of incomplete rows.
        if (Content is FrameworkElement fe)
        {
            fe.Measure(new Size(Width, Height));
            fe.Arrange(new Rect(0, 0, Width, Height));
            fe.UpdateLayout();
        }
    }

    public void Open(nint target)
    {
        if (!Licensing.Full) return;
        var me = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Called while already open with this window's own handle or with 0, the call hides
        // instead.
        if (IsVisible && (target == me || target == 0)) { Hide(); return; }   // the key toggles
        // Keeping the previous target means a toggle from inside the list still pastes into the
        // earlier window.
        if (target != me) _target = target;
        _transforming = null;
        _tab = 0;                       // open back on History, not wherever you left it
        _groups = App.Data.Groups();
        _search.Text = "";
        Tabs();
        Reload();

        var p = Native.Anchor(target);
        var src = PresentationSource.FromVisual(this);
        // k is device pixels per DIP, taken from the composition target, or from GetDpi before
        // there is one.
        var k = src?.CompositionTarget?.TransformToDevice.M11 ?? VisualTreeHelper.GetDpi(this).DpiScaleX;
        var s = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(p.X, p.Y));
        var wa = s.WorkingArea;   // WPF coordinates are device-independent, so divide by DPI
        var pxW = Width * k;
        var pxH = Height * k;
        // All maths is in device pixels. Example: k 1.5 gives pxW 750; with a working area 0 to
        // 1920 and an anchor at X 1800, x = max(0, min(1785, 1170)) = 1170, so Left = 780.
        var x = Math.Max(wa.Left, Math.Min(p.X - 10 * k, wa.Right - pxW));
        var fitsBelow = p.Y + pxH <= wa.Bottom;  // below the block if it fits; else flip up
        // Flipped up, the window's bottom sits 26 scaled units above the anchor, clamped to the
        // working area's top. Example: pxH 720, p.Y 600, bottom 1040: 1320 does not fit, so y =
        // max(0, 600 − 720 − 39) = 0.
        var y = fitsBelow ? p.Y : Math.Max(wa.Top, p.Y - pxH - 26 * k);
        Left = x / k;
        Top = y / k;
        // The focus switching below could deactivate the window; _busy stops that from hiding it.
        _busy = true;
        Show();
        Native.Focus(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        Activate();
        _search.Focus();
        Keyboard.Focus(_search);
        _busy = false;
    }

    void Tabs()
    {
        _tabs.Children.Clear();
        var tabs = new List<string> { "History", "Pinned" };
        tabs.AddRange(_groups.Select(g => g.Name));
        for (var i = 0; i < tabs.Count; i++)
        {
            // A C# for loop shares one variable across iterations, so each pill's handler needs
            // its own copy.
            var index = i;
            var active = i == _tab;
            var pill = new Border
            {
                Padding = new Thickness(11, 4, 11, 5),
                Margin = new Thickness(0, 0, 4, 0),
                CornerRadius = new CornerRadius(12),
                Cursor = Cursors.Hand,
                Background = active ? Kit.Accent : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = tabs[i],
                    FontSize = 12,
                    FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = active ? (Brush)Application.Current.Resources["OnAccent"] : Kit.Dim,
                },
            };
            pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; SetTab(index); };
            _tabs.Children.Add(pill);
        }
        // Scrolls the strip, whose scrollbar is hidden, so the active pill is in view.
        if (_tab < _tabs.Children.Count)
            ((FrameworkElement)_tabs.Children[_tab]).BringIntoView();
    }

    void SetTab(int tab)
    {
        var count = 2 + _groups.Count;
        // Wraps both ways. Example: with two groups count is 4, so tab −1 gives 3 (the last group)
        // and tab 4 gives 0.
        _tab = ((tab % count) + count) % count;
        _transforming = null;
        // A slash query would override the chosen tab in Parse, so it is cleared.
        if (_search.Text.StartsWith('/')) _search.Text = "";
        Tabs();
        Reload();
        _search.Focus();
    }

    /// <summary>Split a typed `/group search` off the query's front.</summary>
    (long GroupId, string Query) Parse()
    {
        var t = _search.Text.TrimStart();
        if (t.StartsWith('/'))
        {
            // Example: "/wo hello" gives name "wo" and query "hello"; a name prefix match wins
            // over a substring match. A bare "/" or an unmatched name yields −1.
            var name = t[1..].Split(' ', 2)[0];
            var rest = t.Contains(' ') ? t[(t.IndexOf(' ') + 1)..] : "";
            var g = (name.Length > 0)
                ? _groups.FirstOrDefault(x => x.Name.StartsWith(name, StringComparison.CurrentCultureIgnoreCase))
                  ?? _groups.FirstOrDefault(x => x.Name.Contains(name, StringComparison.CurrentCultureIgnoreCase))
                : null;
            return g is null ? (-1, "") : (g.Id, rest);
        }
        // Without a slash, a group tab gives its group's id and History or Pinned give 0; the
        // bounds check covers a stale tab index.
        return (_tab >= 2 && _tab - 2 < _groups.Count ? _groups[_tab - 2].Id : 0, t);
    }

    void Reload()
    {
        var (gid, query) = Parse();
        // Pinned filtering applies only on the Pinned tab and only when no group was named.
        var filter = new Filter { Query = query, Limit = 60, PinnedOnly = _tab == 1 && gid == 0 };
        List<Item> rows;
        // −1 means no group resolved, so nothing is listed and the message below lists the group
        // names.
        if (gid == -1) rows = new();
        else { filter.GroupId = gid; rows = App.Data.List(filter); }
        // Only the first nine rows get a number; 0 shows no chip and cannot be quick-pasted.
        _list.ItemsSource = rows.Select((r, i) => new RowModel { Item = r, Number = i < 9 ? i + 1 : 0 }).ToList();
        if (rows.Count > 0) _list.SelectedIndex = 0;
        _hint.Text = ItemsHint;
        _empty.Text = rows.Count > 0
            ? ""
            : gid == -1
                ? "Type a group's name after the slash: " + (_groups.Count == 0
                    ? "there are no groups yet. Make one in Stash under Snippets."
                    : string.Join(", ", _groups.Select(g => "/" + g.Name.ToLower())))
                : query != ""
                    ? "Nothing matches."
                    : _tab == 1
                        ? "Nothing is pinned. Select an item and press Ctrl+P to keep it here."
                        : gid != 0
                            ? "This group is empty. Add snippets to it in Stash under Snippets."
                            : "Nothing copied yet. Copy something and it appears here.";
        ShowState();
        // Each reload scrolls back to the top row.
        if (_list.Items.Count > 0) _list.ScrollIntoView(_list.Items[0]);
    }

    void ShowState()
    {
        // A pause outranks collecting, and collecting outranks a plain queue count; the colour
        // shows only whether capture is paused.
        _state.Text = Capture.Paused(App.Cfg) ? "Recording paused"
            : App.Collecting ? $"Collecting  ·  {App.Queue.Count} in queue"
            : App.Queue.Count > 0 ? $"{App.Queue.Count} in queue" : "";
        _state.Foreground = Capture.Paused(App.Cfg) ? Kit.Watch : Kit.Good;
    }

    void Transform(Item item)
    {
        if (item.Kind == Kind.Image) return;   // an image has no text to transform
        _transforming = item;
        // Numbers run from 1 because Choose maps Number − 1 back to the index in Transforms.All.
        var rows = Transforms.All.Select((t, i) => new RowModel { Label = t.Name, Number = i + 1 }).ToList();
        _list.ItemsSource = rows;
        _list.SelectedIndex = 0;
        _empty.Text = "";
        _hint.Text = TransformHint;
    }

    RowModel? Selected => _list.SelectedItem as RowModel;

    void Move(int by)
    {
        var n = _list.Items.Count;
        if (n == 0) return;
        var next = _list.SelectedIndex + by;
        // Single steps wrap, larger steps clamp. Example: n 20, selected 15, PageDown gives 23,
        // clamped to 19; Down from 19 gives 0.
        next = (Math.Abs(by) == 1) ? (next + n) % n : Math.Clamp(next, 0, n - 1);
        _list.SelectedIndex = next;
        _list.ScrollIntoView(_list.Items[next]);
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // With Alt held the key arrives as Key.System, and the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // 1 to 9 from the top row or the numpad, 0 for any other key.
        int digit = key >= Key.D1 && key <= Key.D9 ? key - Key.D1 + 1 : key >= Key.NumPad1 && key <= Key.NumPad9 ? key - Key.NumPad1 + 1 : 0;
        // Only the default branch clears this, so text keys still reach the search box.
        var handled = true;
        switch (key)
        {
            case Key.Escape: if (_transforming is not null) { _transforming = null; Reload(); } else Hide(); break;
            case Key.Down: Move(+1); break;
            case Key.Up: Move(-1); break;
            case Key.PageDown: Move(+8); break;
            case Key.PageUp: Move(-8); break;
            case Key.Home when ctrl: Move(-100000); break;
            case Key.End when ctrl: Move(+100000); break;
            case Key.Return: if (Selected is { } r) Choose(r, shift); break;
            case Key.Tab: SetTab(_tab + (shift ? -1 : +1)); break;
            case Key.P when ctrl && _transforming is null:
                // Toggles the pin, then Keep reselects the same item wherever it now sits.
                if (Selected?.Item is { } p) { App.Data.SetPinned([p.Id], !p.Pinned); Keep(p.Id); }
                break;
            // Without Ctrl, Delete removes an item only when the search box is empty, so it still
            // edits typed text.
            case Key.Delete when (ctrl || _search.Text.Length == 0) && _transforming is null:
                if (Selected?.Item is { } d)
                {
                    var at = _list.SelectedIndex;
                    App.Data.Delete([d.Id]); App.Bump();
                    // Keeps the selection at the deleted row's position, or at the last row if
                    // fewer remain.
                    if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(at, _list.Items.Count - 1);
                }
                break;
            case Key.T when ctrl && _transforming is null:
                if (Selected?.Item is { } t) Transform(t);
                break;
            case Key.Q when ctrl && _transforming is null:
                if (Selected?.Item is { } a) { App.Queue.Add(a.Id); ShowState(); }
                break;
            case Key.O when ctrl && _transforming is null:
                if (Selected?.Item is { } snip) { Hide(); App.QuickAction(snip); }
                break;
            default:
                // A digit quick-pastes only without Shift, and only with Ctrl, in transform mode
                // or with an empty search; otherwise it is typed.
                if (digit > 0 && !shift && (ctrl || _transforming is not null || _search.Text.Length == 0))
                {
                    // Rows run from 1, in the order they are shown.
                    if (digit <= _list.Items.Count && _list.Items[digit - 1] is RowModel q) Choose(q, false);
                    break;
                }
                handled = false;
                break;
        }
        e.Handled = handled;
    }

    /// <summary>
    /// After the bump, finds the row holding this id and selects it.
    /// </summary>
    void Keep(long id)
    {
        App.Bump();
        for (var i = 0; i < _list.Items.Count; i++)
            if (((RowModel)_list.Items[i]).Item?.Id == id) { _list.SelectedIndex = i; _list.ScrollIntoView(_list.Items[i]); break; }
    }

    void Choose(RowModel row, bool plain)
    {
        System.Func<string, string>? apply = null;
        var item = row.Item;
        if (_transforming is not null)
        {
            item = _transforming;
            // In transform mode the row is a transform row. Example: row 3 runs Transforms.All[2]
            // on the remembered item.
            apply = Transforms.All[row.Number - 1].Run;
        }
        if (item is null) return;
        // Hiding with _busy set keeps the Deactivated handler out of it.
        _busy = true;
        Hide();
        _busy = false;
        App.PasteItem(item.Id, _target, plain, apply);
    }
}
