using System.IO;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Stash.Core;

/// <summary>Why a copy was not recorded.</summary>
public enum Skip { ExcludedApp, Marked, Paused, Sensitive, TooLarge }

/// <summary>
/// Watches the clipboard while the process is alive - even with the window hidden.
/// Clipboard updates arrive as window messages, so a message-only window receives them.
/// </summary>
public sealed class Capture : IDisposable
{
    private readonly Db _db;
    private readonly HwndSource _source;
    /// <summary>
    /// Each clipboard update restarts this timer, so a read happens only once 70 ms pass with no
    /// further update.
    /// </summary>
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(70) };
    /// <summary>
    /// Taken when the object is built, so it must be built on the UI thread; Captured and the
    /// background Note are marshalled back through it.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly Dictionary<Skip, int> _skipped = [];
    private bool _listening;
    /// <summary>
    /// Sequence number right after our own write. Read skips while the clipboard still reports this
    /// number.
    /// </summary>
    private uint _ownSequence;
    /// <summary>
    /// Tail of the capture chain. Each copy's database work is appended here, and Flush waits on
    /// it.
    /// </summary>
    private Task _work = Task.CompletedTask;

    /// <summary>
    /// Read once per copy, so a settings change takes effect on the next copy.
    /// </summary>
    public Func<Settings> Cfg = () => new Settings();
    public Func<bool> Allowed = () => true;

    /// <summary>
    /// Raised on the UI thread with the row id, and false when an existing row was refreshed rather
    /// than added.
    /// </summary>
    public event Action<long, bool>? Captured;

    /// <summary>The window handle the listener hangs off; also used to place the transform popup.</summary>
    public nint Handle => _source.Handle;

    public bool Listening => _listening;

    /// <summary>What was not recorded since the app started, by reason.</summary>
    public IReadOnlyDictionary<Skip, int> Skipped => _skipped;

    public Capture(Db db)
    {
        _db = db;
        _source = new HwndSource(new HwndSourceParameters("Stash.Clipboard")
        {
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE: receives listener messages, is never seen
            Width = 0,
            Height = 0,
            WindowStyle = 0,
        });
        _source.AddHook(Hook);
        _settle.Tick += (_, _) =>
        {
            _settle.Stop();
            try { Read(); }
            catch (Exception e) { Log.Write("Capture: " + e.GetType().Name + ": " + e.Message); }
        };
    }

    public void Listen(bool on)
    {
        if (on == _listening) return;
        // After a successful add this is true. After a remove it is true only if the remove
        // failed, so a later Listen(false) tries again.
        _listening = on ? Clip.AddClipboardFormatListener(_source.Handle) : !Clip.RemoveClipboardFormatListener(_source.Handle);
        // Drops a read still waiting to settle, so a copy made just before turning off is not
        // recorded.
        if (!on) _settle.Stop();
        Log.Write(_listening ? "Recording the clipboard." : "Not recording the clipboard.");
    }

    /// <summary>Call just after writing to the clipboard ourselves (once it is closed), so that copy is not re-recorded.</summary>
    public void MarkOwn() => _ownSequence = Clip.GetClipboardSequenceNumber();

    /// <summary>Notes that a copy was not stored and why - surfaced on the Privacy page, so "why isn't this recording?" has an answer the user can see.</summary>
    private void Note(Skip why)
    {
        // Counts only go up for the life of the process.
        _skipped[why] = _skipped.GetValueOrDefault(why) + 1;
        Log.Write("Not recorded: " + Why(why));
    }

    /// <summary>A reason in words, for the log and the Privacy page.</summary>
    public static string Why(Skip why) => why switch
    {
        Skip.ExcludedApp => "it came from an app on the exclusion list.",
        Skip.Marked => "the app marked it as not to be recorded.",
        Skip.Paused => "recording is paused.",
        Skip.Sensitive => "it looks like a card number or a one-time code.",
        _ => "it is larger than the limit.",
    };

    /// <summary>Pausing is a timestamp, checked on every copy. Computed once, so a pause expiring mid-read cannot toggle the answer.</summary>
    public static bool Paused(Settings cfg) => cfg.PausedUntil != 0 && Fmt.NowMs < cfg.PausedUntil;

    private void Read()
    {
        // Checked before Allowed and pausing, so our own writes are never counted as skipped.
        if (Clip.GetClipboardSequenceNumber() == _ownSequence) return;
        // A refusal here is neither counted nor logged.
        if (!Allowed()) return;

        var cfg = Cfg();
        // After the own-copy check, so a resume's own write doesn't count as a copy that was missed.
        if (Paused(cfg))
        {
            Note(Skip.Paused);
            return;
        }

        // The clipboard has no owner once Ctrl+C has returned, so ask GetClipboardOwner first,
        // then the foreground window as the fallback that actually works for most apps.
        var path = Native.PathOf(Native.ProcessOf(_owner));
        if (path == "") path = Native.PathOf(Native.ProcessOf(_front));
        // Compare the file name as well as the path: apps that launch from a downloaded
        // location don't show up in an Applications-folder pick list.
        if (path != "" && (cfg.ExcludedApps.Contains(path, StringComparer.OrdinalIgnoreCase)
            || cfg.ExcludedApps.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)))
        {
            Note(Skip.ExcludedApp);
            return;
        }

        // MaxItemMb of 5 gives 5 × 1,048,576 = 5,242,880 bytes. Zero or less means no limit.
        var max = cfg.MaxItemMb <= 0 ? long.MaxValue : cfg.MaxItemMb * 1048576L;

        string? text = null, html = null, rtf = null;
        var files = Array.Empty<string>();
        byte[]? png = null, dib = null;

        // A busy clipboard is only logged, not counted in Skipped.
        if (!Clip.Open(_source.Handle))
        {
            Log.Write("The clipboard was busy; that copy was not recorded.");
            return;
        }
        try
        {
            // Returning here still runs the finally, so the clipboard is always closed.
            if (Clip.Has(Clip.Own)) return; // one of ours; recording it would loop
            // Secrets are not recorded. 0 means "do not include" explicitly: absent means the source never said.
            if (Clip.Has(Clip.ExcludeFromMonitors) || Clip.Has(Clip.ViewerIgnore)
                || Clip.GetFlag(Clip.CanIncludeInHistory) == 0
                || (cfg.RespectCloudMarker && Clip.GetFlag(Clip.CanUploadToCloud) == 0))
            {
                Note(Skip.Marked);
                return;
            }

            // Files are checked before text, and text before images. A copy that offers file paths
            // and text is recorded as files.
            if (Clip.Has(Clip.CF_HDROP))
            {
                if (!cfg.RecordFiles) return;
                files = Clip.GetFiles();
            }
            else if (Clip.Has(Clip.CF_UNICODETEXT))
            {
                // An oversized copy says so. Falling through to read it as "not text"
                // looked like a capture failure and gave no hint why nothing appeared.
                if (Clip.SizeOf(Clip.CF_UNICODETEXT) > max)
                {
                    Note(Skip.TooLarge);
                    return;
                }
                text = Clip.GetText(max);
                var h = Clip.Get(Clip.Html, max);
                // The HTML clipboard format is UTF-8. Trailing NULs from the clipboard block are
                // trimmed.
                if (h != null) html = System.Text.Encoding.UTF8.GetString(h).TrimEnd('\0');
                var r = Clip.Get(Clip.Rtf, max);
                // Latin1 maps each byte to one char, so RTF's 8-bit content comes through
                // unchanged.
                if (r != null) rtf = System.Text.Encoding.Latin1.GetString(r).TrimEnd('\0');
            }
            else if (Clip.Has(Clip.Png) || Clip.Has(Clip.CF_DIB))
            {
                if (!cfg.RecordImages) return;
                // A screenshot larger than the text limit is still a screenshot;
                // keeping it fixes the limit at copying a snippet, not a picture.
                png = Clip.Get(Clip.Png, 512L << 20);
                // The DIB is read only when there is no PNG, so one picture is never held twice.
                if (png == null) dib = Clip.Get(Clip.CF_DIB, 512L << 20);
            }
            else
            {
                return;
            }
        }
        finally
        {
            // Closed before any classifying or database work, so the clipboard is held only while
            // formats are read.
            Clip.Close();
        }

        if (text != null)
        {
            // Whitespace-only text is dropped without a note.
            if (string.IsNullOrWhiteSpace(text)) return;
            // A sensitive class is decided here, before the item is built, so the
            // secret is never written to the database at all - deciding later would
            // still leave it as a row.
            if (cfg.SkipCards && Privacy.LooksLikeCard(text) || cfg.SkipCodes && Privacy.LooksLikeCode(text))
            {
                Note(Skip.Sensitive);
                return;
            }
        }
        else if (files.Length == 0 && png == null && dib == null)
        {
            return;
        }

        // Chained, not fire-and-forget: a burst of copies must land in order.
        _work = _work.ContinueWith(_ =>
        {
            try
            {
                var item = Build(text, html, rtf, files, png, dib);
                if (item == null) return;
                // App and thumbnail resolution is part of this background work, so the
                // UI thread never runs Icon.ExtractAssociatedIcon against a path that doesn't exist.
                item.AppId = _db.EnsureApp(path, () => Media.DescribeApp(path));

                var (id, added) = _db.Add(item);
                // Purge runs only when a row was added; a refresh does not change the count.
                if (added && cfg.KeepItems > 0) _db.Purge(cfg);
                _ui.BeginInvoke(() => Captured?.Invoke(id, added));
            }
            catch (Exception e) { Log.Write("Capture: " + e.GetType().Name + ": " + e.Message); }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on the background chain. Returns null when a picture cannot be read or is too large,
    /// and the caller then stores nothing.
    /// </summary>
    private NewItem? Build(string? text, string? html, string? rtf, string[] files, byte[]? png, byte[]? dib)
    {
        if (text != null)
        {
            return new NewItem
            {
                Kind = Kind.Text,
                Sub = Classify.Of(text),
                Text = text,
                Html = html,
                Rtf = rtf,
                Hash = Hashing.OfText(text),
                Size = text.Length * 2L + (html?.Length ?? 0) + (rtf?.Length ?? 0),
            };
        }
        if (files.Length > 0)
        {
            var joined = string.Join("\n", files);
            return new NewItem { Kind = Kind.Files, Text = joined, Hash = Hashing.OfFiles(files), Size = joined.Length * 2L };
        }

        // An image: hash the pixels first, because the same screenshot arrives as both
        // PNG and DIB and must be one row - and decoding the pixels is far cheaper
        // than PNG-encoding them just to compute a fingerprint.
        var bmp = png != null ? Media.FromPng(png) : Media.FromDib(dib);
        if (bmp == null)
        {
            Log.Write("A copied picture could not be read and was not recorded.");
            return null;
        }
        var hash = Media.Hash(bmp);
        var item = new NewItem { Kind = Kind.Image, Hash = hash, W = bmp.PixelWidth, H = bmp.PixelHeight };

        // The common duplicate case: nothing new to encode, store or thumbnail.
        if (_db.FindByHash(hash) != 0) return item;

        png ??= Media.Png(bmp);
        if (png.Length > 512L << 20)
        {
            // _skipped is otherwise touched only on the UI thread, so the note is marshalled
            // there.
            _ui.BeginInvoke(() => Note(Skip.TooLarge));
            return null;
        }
        (item.Image, item.Size) = Media.Save(bmp, png);
        return item;
    }

    /// <summary>Blocks until queued captures have been written. For shutdown, so the last copy is not lost.</summary>
    public void Flush() => _work.Wait(5000);

    public void Dispose()
    {
        // Stops listening while the handle still exists, then releases the window.
        Listen(false);
        _source.Dispose();
    }

    private nint _owner, _front;
    private nint Hook(nint hwnd, int msg, nint wp, nint lp, ref bool handled)
    {
        if (msg == Native.WM_CLIPBOARDUPDATE)
        {
            handled = true;
            _owner = Clip.GetClipboardOwner();
            _front = Native.GetForegroundWindow();
            // Copies arrive in bursts (select-all then copy, screenshot tools that
            // write several formats); reading on the first message catches a clipboard
            // that is still being filled. Wait for it to settle.
            _settle.Stop();
            _settle.Start();
        }
        return 0;
    }
}
