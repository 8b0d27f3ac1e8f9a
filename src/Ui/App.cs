using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Stash.Core;

namespace Stash.Ui;

/// <summary>
/// The program. It starts every part, joins them, and holds what the pages share: the
/// database, the settings, the shortcuts, the paste queue and the way an item goes back
/// on the clipboard. It lives in the notification area; closing the window only hides it.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// Data and Cfg are set in OnStartup and must not be read before it.
    /// </summary>
    public static Db Data { get; private set; } = null!;
    public static Settings Cfg { get; private set; } = null!;
    public static Hotkeys? Keys { get; private set; }

    /// <summary>Raised when anything shown may have changed.</summary>
    public static event Action? Changed;

    /// <summary>The paste queue: item ids in the order they were copied.</summary>
    public static readonly List<long> Queue = [];
    /// <summary>
    /// While true, every captured item id is added to Queue.
    /// </summary>
    public static bool Collecting { get; private set; }

    /// <summary>What was not recorded since Stash started, by reason.</summary>
    public static IReadOnlyDictionary<Skip, int> Skipped => _capture.Skipped;

    private static Capture _capture = null!;
    private static QuickList _list = null!;
    private static Flash _flash = null!;
    private static MainWindow _main = null!;
    private static TrayIcons _icons = null!;
    private static System.Windows.Forms.NotifyIcon _tray = null!;
    /// <summary>
    /// Fires once, just after a pause ends, to redraw the tray icon.
    /// </summary>
    private static readonly DispatcherTimer PauseEnds = new();
    /// <summary>
    /// Source apps by id. Reloaded when a captured item names one not yet here.
    /// </summary>
    private static Dictionary<long, SourceApp> _apps = [];

    [STAThread]
    public static void Main() => new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Data = new Db();
        Cfg = Data.LoadSettings();
        Data.Purge(Cfg);
        Styles(Resources);
        Kit.ApplyTheme(Cfg.Theme);
        SettingsPage.AutostartFirstRun();
        _apps = Data.Apps();
        // The lambda reads _apps on each call, so replacing _apps later needs no new hookup.
        RowView.AppOf = id => _apps.GetValueOrDefault(id);
        Licensing.Reload();

        // Both are read on each use, so settings and licence changes reach the capture without
        // making it again.
        _capture = new Capture(Data) { Cfg = () => App.Cfg, Allowed = () => Licensing.Full };
        _capture.Captured += Captured;
        Keys = new Hotkeys("Stash.Hotkeys");
        Keys.Pressed += Pressed;
        _list = new QuickList();
        _list.WarmUp();
        _flash = new Flash();

        _icons = new TrayIcons();
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open Stash", null, (_, _) => _main.Open());
        // Resuming sets 0; pausing sets now plus 3,600,000 ms, one hour ahead.
        var pause = menu.Items.Add("", null, (_, _) => Save(c => c.PausedUntil = Capture.Paused(c) ? 0 : Fmt.NowMs + 3_600_000));
        menu.Items.Add("Quit", null, (_, _) => Quit());
        // The label is set as the menu opens, so it matches the pause state at that moment.
        menu.Opening += (_, _) => pause.Text = Capture.Paused(Cfg) ? "Resume recording" : "Pause recording for an hour";
        _tray = new System.Windows.Forms.NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => _main.Open();
        // The timer runs once; ShowState starts it again only while still paused.
        PauseEnds.Tick += (_, _) => { PauseEnds.Stop(); ShowState(); };

        _main = new MainWindow();
        // _main must exist before Gate runs below, which calls _main.Restrict.
        MainWindow = _main;

        // The trial ends while Stash runs too, so the licence is read again now and then,
        // and items grow older than the day limit.
        var recheck = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        recheck.Tick += (_, _) =>
        {
            // Items that passed the day limit while Stash ran are removed here.
            if (Data.Purge(Cfg) > 0) Bump();
            var was = Licensing.Full;
            Licensing.Reload();
            // Set is called only when Full has changed since the last read.
            if (Licensing.Full != was) Licensing.Set(Licensing.Status);
        };
        recheck.Start();
        Licensing.Changed += Gate;
        // Applies the licence state at start; after this, Gate runs on each Licensing.Changed.
        Gate();
        // History opens at start only with a licence or trial, and not with "--tray".
        if (Licensing.Full && !e.Args.Contains("--tray")) _main.Open("History");
    }

    /// <summary>Without a licence or trial: no recording, no shortcuts, the Licence page alone.</summary>
    private static void Gate()
    {
        var full = Licensing.Full;
        _capture.Listen(full);
        // Without a licence, null is applied in place of the settings.
        Keys!.Apply(full ? Cfg : null);
        if (!full) _list.Hide();
        _main.Restrict(!full);
        ShowState();
    }

    private static void ShowState()
    {
        // A stopped capture outranks a pause, and a pause outranks collecting.
        var state = !_capture.Listening ? TrayIcons.Stopped
            : Capture.Paused(Cfg) ? TrayIcons.Paused
            : Collecting ? TrayIcons.Collecting
            : TrayIcons.Recording;
        _tray.Icon = _icons.Get(state);
        // state indexes this array, so the TrayIcons values must follow its order: Recording,
        // Paused, Collecting, Stopped.
        _tray.Text = "Stash: " + new[] { "recording", "recording paused", "collecting into the queue", "stopped" }[state];
        if (state == TrayIcons.Paused)
        {
            // Time left plus half a second, so the tick lands after PausedUntil, when Paused is
            // false. With 10 minutes left this gives 600,500 ms.
            PauseEnds.Interval = TimeSpan.FromMilliseconds(Cfg.PausedUntil - Fmt.NowMs + 500);
            PauseEnds.Start();
        }
    }

    public static void Bump()
    {
        Changed?.Invoke();
        ShowState();
    }

    /// <summary>
    /// Change, persist, then apply shortcuts and theme again. Without a licence no shortcuts are
    /// applied.
    /// </summary>
    public static void Save(Action<Settings> change)
    {
        change(Cfg);
        Data.SaveSettings(Cfg);
        Keys?.Apply(Licensing.Full ? Cfg : null);
        Kit.ApplyTheme(Cfg.Theme);
        Bump();
    }

    private static void Captured(long id, bool added)
    {
        if (Collecting) Queue.Add(id);
        // AppId 0 is an unknown source and never causes a reload.
        if (Data.Get(id) is { AppId: not 0 } item && !_apps.ContainsKey(item.AppId)) _apps = Data.Apps();
        Bump();
    }

    private static void Pressed(int key, nint window)
    {
        switch (key)
        {
            case Hotkeys.Popup:
                _list.Open(window);
                break;
            case Hotkeys.Plain:
                // 0 means the history is empty.
                if (Data.LatestId() is var latest and not 0) PasteItem(latest, window, true, null);
                break;
            case Hotkeys.QueuePaste:
                if (Queue.Count == 0)
                {
                    _flash.Say("The paste queue is empty", "Start collecting, then copy what you want to paste.");
                    break;
                }
                // An item stays queued until it is copied, unless it has left the history.
                var next = Queue[0];
                // The head is also dropped when its item is gone from the history; otherwise a
                // deleted item would block the queue. A busy clipboard keeps it queued for the
                // next press.
                if (PasteItem(next, window, false, null) || Data.Get(next) == null) Queue.RemoveAt(0);
                Bump();
                break;
            case Hotkeys.QueueCollect:
                ToggleCollecting();
                break;
        }
    }

    /// <summary>Puts an item back on the clipboard, marked as Stash's own so it is not recorded again.</summary>
    public static bool CopyItem(long id, Func<string, string>? change = null, bool plain = false)
    {
        if (Data.Content(id) is not { } c) return false;
        // The picture is loaded before the clipboard is opened, so a missing file fails without
        // emptying the clipboard.
        var png = c.Kind == Kind.Image ? Media.LoadPng(c.Image) : null;
        var picture = png == null ? null : Media.FromPng(png);
        if (c.Kind == Kind.Image && picture == null)
        {
            _flash.Say("This picture's file is missing from the history folder.");
            return false;
        }

        if (!Clip.Open(_capture.Handle))
        {
            _flash.Say("The clipboard is busy", "Another app is holding it. Try again in a moment.");
            return false;
        }
        try
        {
            Clip.Empty();
            // Stash's own marker goes on together with the content.
            Clip.Set(Clip.Own, [1]);
            if (picture != null)
            {
                Clip.Set(Clip.Png, png!);
                // Both PNG and DIB, for apps that read only one of them.
                Clip.Set(Clip.CF_DIB, Media.Dib(picture));
            }
            else if (c.Kind == Kind.Files && change == null && !plain) Clip.SetFiles(c.Files);
            else
            {
                var text = c.Kind == Kind.Files ? string.Join("\r\n", c.Files) : c.Text;
                Clip.SetText(change == null ? text : change(text));
                // HTML and RTF go along only with unchanged, non-plain text, so they always match
                // the text.
                if (change == null && !plain)
                {
                    if (c.Html != null && Clip.HtmlFragment(c.Html) is { } fragment) Clip.Set(Clip.Html, Clip.HtmlFormat(fragment));
                    // One byte per character, ending in the NUL that clipboard text formats end
                    // with.
                    if (c.Rtf != null) Clip.Set(Clip.Rtf, Encoding.Latin1.GetBytes(c.Rtf + "\0"));
                }
            }
        }
        finally { Clip.Close(); }
        _capture.MarkOwn();
        return true;
    }

    /// <summary>Copies the item and presses Ctrl+V for the window that was in front; false when nothing was copied.</summary>
    public static bool PasteItem(long id, nint target, bool plain, Func<string, string>? change)
    {
        // Taken before CopyItem replaces the clipboard.
        var before = Cfg.RestoreClipboard ? Clip.Snapshot(_capture.Handle) : null;
        if (!CopyItem(id, change, plain)) return false;

        // Windows keeps an ordinary program from typing into one that runs as administrator.
        if (!Native.SelfElevated && Native.Elevated(target))
        {
            _flash.Say("Press Ctrl+V to paste", "That window runs as administrator, so Stash cannot paste into it. The item is on the clipboard.", 4);
            // True, because the item is on the clipboard; the queue moves on.
            return true;
        }
        // Focus first so the keys reach the target window.
        Native.Focus(target);
        Native.PressPaste();

        if (before == null) return true;
        // The target reads the clipboard after it gets Ctrl+V, so the old content comes back a
        // second later. It is then marked as Stash's own, so it is not recorded again.
        var later = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        later.Tick += (_, _) =>
        {
            later.Stop();
            Clip.Restore(_capture.Handle, before);
            _capture.MarkOwn();
        };
        later.Start();
        return true;
    }

    /// <summary>A picture opens at full size, files show in their folder, a link opens.</summary>
    public static void QuickAction(Item item)
    {
        if (item.Kind == Kind.Image) new ImageWindow(item).Show();
        else if (item.Kind == Kind.Files && Data.Content(item.Id)?.Files is [var first, ..]) Kit.Reveal(first);
        else if (item.Sub == Sub.Link && Data.Content(item.Id) is { } c) Kit.Open(c.Text.Trim());
    }

    public static void ToggleCollecting()
    {
        Collecting = !Collecting;
        if (Collecting) _flash.Say("Collecting", "What you copy now joins the paste queue.");
        else _flash.Say("Stopped collecting", Fmt.Count(Queue.Count, "item") + " in the queue.");
        Bump();
    }

    public static void ClearQueue()
    {
        Queue.Clear();
        Bump();
    }

    public static void DeleteEverything()
    {
        // Afterwards the app cache is reloaded, cached pictures are forgotten, and the queue is
        // cleared, since its ids no longer exist.
        Data.DeleteEverything();
        _apps = Data.Apps();
        Kit.ForgetPictures();
        Queue.Clear();
        Bump();
    }

    public static void QuitForUpdate() => Quit();

    private static void Quit()
    {
        // Done before shutdown.
        _capture.Flush();
        _tray.Dispose();   // else its icon stays in the notification area until the mouse passes over it
        Current.Shutdown();
    }

    // ---- Styles ----------------------------------------------------------------------

    private static DynamicResourceExtension Res(string key) => new(key);

    /// <summary>A border around the content, painted from the control's own properties.</summary>
    private static ControlTemplate Plain(Type type, HorizontalAlignment content)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, content);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        return new ControlTemplate(type) { VisualTree = border };
    }

    private static Style Look(Type type, HorizontalAlignment content, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(type);
        // The template is replaced so that Background set by the triggers below is what gets
        // painted.
        style.Setters.Add(new Setter(Control.TemplateProperty, Plain(type, content)));
        foreach (var (p, v) in setters) style.Setters.Add(new Setter(p, v));
        return style;
    }

    private static Trigger When(DependencyProperty property, object value, params (DependencyProperty Property, object Value)[] setters)
    {
        var trigger = new Trigger { Property = property, Value = value };
        foreach (var (p, v) in setters) trigger.Setters.Add(new Setter(p, v));
        return trigger;
    }

    /// <summary>The styles the views ask for by name, coloured from the keys Kit.Apply sets.</summary>
    private static void Styles(ResourceDictionary resources)
    {
        // Keyed by type, so every TextBox without a style of its own uses it. The other styles are
        // keyed by name and apply only where asked for.
        var box = new Style(typeof(TextBox));
        box.Setters.Add(new Setter(Control.BackgroundProperty, Res("Input")));
        box.Setters.Add(new Setter(Control.ForegroundProperty, Res("Fg")));
        box.Setters.Add(new Setter(Control.BorderBrushProperty, Res("Line")));
        box.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Res("Fg")));
        box.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        resources[typeof(TextBox)] = box;

        // Ghost and Danger differ only in text colour.
        foreach (var (name, fg) in new[] { ("Ghost", "Fg"), ("Danger", "Bad") })
        {
            var button = Look(typeof(Button), HorizontalAlignment.Center,
                (Control.BackgroundProperty, Brushes.Transparent), (Control.ForegroundProperty, Res(fg)),
                (Control.BorderBrushProperty, Res("Line")), (Control.BorderThicknessProperty, new Thickness(1)),
                (Control.PaddingProperty, new Thickness(12, 6, 12, 6)), (FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
            button.Triggers.Add(When(UIElement.IsMouseOverProperty, true, (Control.BackgroundProperty, Res("Hover"))));
            button.Triggers.Add(When(UIElement.IsEnabledProperty, false, (UIElement.OpacityProperty, 0.45)));
            resources[name] = button;
        }

        var pill = Look(typeof(RadioButton), HorizontalAlignment.Center,
            (Control.BackgroundProperty, Brushes.Transparent), (Control.ForegroundProperty, Res("Dim")),
            (Control.PaddingProperty, new Thickness(11, 5, 11, 5)), (FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0)),
            (FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        pill.Triggers.Add(When(UIElement.IsMouseOverProperty, true, (Control.BackgroundProperty, Res("Hover"))));
        // A checked pill is filled with the accent colour.
        pill.Triggers.Add(When(ToggleButton.IsCheckedProperty, true, (Control.BackgroundProperty, Res("Accent")),
            (Control.ForegroundProperty, Res("OnAccent")), (Control.FontWeightProperty, FontWeights.SemiBold)));
        resources["Pill"] = pill;

        // Stretched so a row's content fills the full width.
        var row = Look(typeof(ListBoxItem), HorizontalAlignment.Stretch,
            (Control.BackgroundProperty, Brushes.Transparent), (Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
        row.Triggers.Add(When(UIElement.IsMouseOverProperty, true, (Control.BackgroundProperty, Res("Hover"))));
        row.Triggers.Add(When(ListBoxItem.IsSelectedProperty, true, (Control.BackgroundProperty, Res("Selected"))));
        var rows = new Style(typeof(ListBox));
        rows.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        rows.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        // No sideways scrolling, so a row's text wraps to the width it has.
        rows.Setters.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        rows.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, row));
        resources["Rows"] = rows;
    }
}
