using System.Runtime.InteropServices;
using System.Text;

namespace Stash.Core;

public sealed class NewItem
{
    public int Kind, Sub;
    public string Text = "", Image = "", Hash = "", Title = "";
    public string? Html, Rtf;
    public int W, H;
    public long Size, AppId;
    public long GroupId;
}

/// <summary>
/// Raw Win32 clipboard access. WPF's Clipboard wrapper retries, throws and is unable
/// to say which format arrived; this reads every format on the clipboard directly.
/// </summary>
public static class Clip
{
    public const uint CF_TEXT = 1, CF_BITMAP = 2, CF_DIB = 8, CF_UNICODETEXT = 13, CF_HDROP = 15, CF_LOCALE = 16, CF_DIBV5 = 17;

    public static readonly uint Html = RegisterClipboardFormat("HTML Format");
    public static readonly uint Rtf = RegisterClipboardFormat("Rich Text Format");
    public static readonly uint Png = RegisterClipboardFormat("PNG");
    public static readonly uint DropEffect = RegisterClipboardFormat("Preferred DropEffect");
    /// <summary>Markers password managers set so that watchers - this one included - leave the copy out.</summary>
    public static readonly uint ExcludeFromMonitors = RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
    public static readonly uint CanIncludeInHistory = RegisterClipboardFormat("CanIncludeInClipboardHistory");
    public static readonly uint CanUploadToCloud = RegisterClipboardFormat("CanUploadToCloudClipboard");
    public static readonly uint ViewerIgnore = RegisterClipboardFormat("Clipboard Viewer Ignore");
    public static readonly uint Own = RegisterClipboardFormat("Stash.Own");

    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll")] private static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClipboardFormatName(uint format, StringBuilder name, int max);
    [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] public static extern nint GetClipboardOwner();
    [DllImport("user32.dll", SetLastError = true)] public static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(nint hwnd);

    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint mem);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint mem);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint mem);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint mem);

    /// <summary>The clipboard is offered to one app at a time and other apps hold it briefly.</summary>
    public static bool Open(nint owner)
    {
        // Twelve attempts 15 ms apart give up after roughly 180 ms.
        for (int i = 0; i < 12; i++)
        {
            if (OpenClipboard(owner)) return true;
            Thread.Sleep(15);
        }
        return false;
    }

    public static void Close() => CloseClipboard();
    public static void Empty() => EmptyClipboard();

    public static bool Has(uint format) => IsClipboardFormatAvailable(format);

    /// <summary>The size a format claims, without copying it. -1 when the block is unreadable.</summary>
    public static long SizeOf(uint format)
    {
        var h = GetClipboardData(format);
        return h == 0 ? -1 : (long)GlobalSize(h);
    }

    /// <summary>Copies a clipboard block out. The handle belongs to the clipboard and must not be freed.</summary>
    public static byte[]? Get(uint format, long max = long.MaxValue)
    {
        // Only valid while the clipboard is open. GlobalSize may report more than the owner wrote,
        // which is why text is cut at its first null.
        var h = GetClipboardData(format);
        if (h == 0) return null;
        var size = (long)GlobalSize(h);
        // Arrays past int range cannot be allocated, and 64 bytes of slack keep the length under
        // it.
        if (size <= 0 || size > max || size > int.MaxValue - 64) return null;
        var p = GlobalLock(h);
        if (p == 0) return null;
        try
        {
            var buf = new byte[size];
            Marshal.Copy(p, buf, 0, buf.Length);
            return buf;
        }
        finally { GlobalUnlock(h); }
    }

    public static string? GetText(long maxBytes)
    {
        var buf = Get(CF_UNICODETEXT, maxBytes);
        if (buf == null) return null;
        var s = Encoding.Unicode.GetString(buf);
        var cut = s.IndexOf('\0');
        return cut < 0 ? s : s[..cut];   // the format promises a terminator but not as the last byte
    }

    /// <summary>
    /// Reads a clipboard flag. Null when the format is absent; an unreadable block reads as 1.
    /// The caller reads null as "unsaid", never as an explicit "do not record",
    /// so a flag this process cannot read never silently stops recording everything.
    /// </summary>
    public static int? GetFlag(uint format)
    {
        if (!Has(format)) return null;
        var v = Get(format, 64);
        return v is { Length: >= 4 } ? BitConverter.ToInt32(v, 0) : 1;
    }

    public static string[] GetFiles()
    {
        var buf = Get(CF_HDROP, 8_000_000);
        if (buf == null || buf.Length <= 20) return [];
        // DROPFILES keeps the list offset at byte 0 and the wide-character flag at byte 16. The
        // structure is 20 bytes, so a block of 20 bytes or fewer holds no names.
        var offset = BitConverter.ToInt32(buf, 0);
        var unicode = BitConverter.ToInt32(buf, 16) != 0;
        if (offset < 20 || offset >= buf.Length) return [];

        var s = unicode
            ? Encoding.Unicode.GetString(buf, offset, buf.Length - offset)
            : Encoding.Default.GetString(buf, offset, buf.Length - offset);
        // The list is null-separated names ending in an empty name, so the first double null marks
        // its end.
        var end = s.IndexOf("\0\0", StringComparison.Ordinal);
        if (end >= 0) s = s[..end];
        return s.Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public static bool Set(uint format, byte[] data)
    {
        // Clipboard data must be a moveable global block. Math.Max keeps an empty payload from
        // asking for zero bytes.
        var h = GlobalAlloc(0x0002, (nuint)Math.Max(1, data.Length));   // GMEM_MOVEABLE
        if (h == 0) return false;
        var p = GlobalLock(h);
        if (p == 0) { GlobalFree(h); return false; }
        Marshal.Copy(data, 0, p, data.Length);
        GlobalUnlock(h);
        // On success the system owns the block and it must not be freed here; only on failure is
        // it still ours to free. This needs the clipboard already opened through Open.
        if (SetClipboardData(format, h) == 0)
        {
            GlobalFree(h);
            return false;
        }
        return true;
    }

    /// <summary>Plain text, with the terminator the format expects.</summary>
    public static void SetText(string text)
    {
        Set(CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));
    }

    public static void SetFiles(string[] files)
    {
        // An empty array still yields the double null that ends the list.
        var s = Encoding.Unicode.GetBytes(string.Join("\0", files) + "\0\0");
        var buf = new byte[20 + s.Length];
        // The point and non-client fields at bytes 4 to 15 stay zero.
        BitConverter.GetBytes(20).CopyTo(buf, 0);
        BitConverter.GetBytes(1).CopyTo(buf, 16);   // fWide
        s.CopyTo(buf, 20);
        Set(CF_HDROP, buf);
        Set(DropEffect, BitConverter.GetBytes(1));  // DROPEFFECT_COPY
    }

    private static bool Carryable(uint format, string name)
    {
        if (format is CF_BITMAP or 3 or 9 or 14 or 128 or 129 or 130 or 131 or 142) return false; // handles and owner-display formats, not plain bytes
        if (format is >= 512 and <= 1023) return false;             // private and GDI-object ranges
        return name is not ("DataObject" or "ObjectLink" or "Ole Private Data" or "OleClipboardPersistOnFlush"
            or "Object Descriptor" or "Link Source Descriptor" or "Link Source" or "Embed Source" or "Embedded Object"
            or "Native" or "OwnerLink" or "Link" or "Custom Link Source");
    }

    public static List<(uint Format, string Name)> Formats()
    {
        var list = new List<(uint, string)>();
        var buf = new StringBuilder(256);
        for (uint f = EnumClipboardFormats(0); f != 0; f = EnumClipboardFormats(f))
        {
            buf.Clear();
            // Only registered formats (0xC000 and above) have names. Predefined ones get an empty
            // name, so Carryable judges them by number alone.
            var name = f >= 0xC000 && GetClipboardFormatName(f, buf, buf.Capacity) > 0 ? buf.ToString() : "";
            list.Add((f, name));
            // The check runs after adding, so at most 201 formats come back.
            if (list.Count > 200) break;   // some apps advertise pathological numbers of formats
        }
        return list;
    }

    /// <summary>
    /// Every format still worth taking back: an overflowing correction loses none of what the user copied.
    /// Null when the copy cannot fairly be carried - unreadable, or larger than the limit.
    /// </summary>
    public static List<(uint Format, byte[] Data)>? Snapshot(nint owner, long maxBytes = 96L << 20)
    {
        if (!Open(owner)) return null;
        try
        {
            var list = new List<(uint, byte[])>();
            var total = 0L;
            foreach (var (f, name) in Formats())
            {
                if (!Carryable(f, name)) continue;
                // Sizes are summed before copying, so an oversized clipboard is rejected before
                // any large allocation. The default limit is 96 MiB, 100,663,296 bytes. A format
                // whose copy then fails still counts toward the total.
                var size = SizeOf(f);
                if (size <= 0) continue;
                if ((total += size) > maxBytes) return null;
                if (Get(f) is { } d) list.Add((f, d));
            }
            return list;
        }
        finally { Close(); }
    }

    /// <summary>The exact state captured by <see cref="Snapshot"/>, written back as it was read.</summary>
    public static bool Restore(nint owner, List<(uint Format, byte[] Data)> snapshot)
    {
        if (!Open(owner)) return false;
        try
        {
            // True means the clipboard was opened and emptied; a format whose Set fails is simply
            // dropped.
            Empty();
            foreach (var (f, d) in snapshot) Set(f, d);
            return true;
        }
        finally { Close(); }
    }

    /// <summary>
    /// Builds a CF_HTML payload: a header carrying byte offsets into an HTML document.
    /// The offsets are what make it explode in other apps when the header is wrong,
    /// so they are computed against UTF-8 byte lengths, not characters.
    /// </summary>
    public static byte[] HtmlFormat(string fragment)
    {
        const string head = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        const string pre = "<html><body><!--StartFragment-->";
        const string post = "<!--EndFragment--></body></html>";

        // Every placeholder renders as exactly ten digits, so the header is 105 characters
        // whatever the final offsets are. With pre at 32 bytes, StartFragment is 137. A fragment
        // of "é" is one character but two UTF-8 bytes, giving EndFragment 139 and EndHTML 171.
        var headerLen = string.Format(head, 0, 0, 0, 0).Length;
        var bodyBytes = Encoding.UTF8.GetBytes(fragment);
        var startFrag = headerLen + Encoding.ASCII.GetByteCount(pre);
        var endFrag = startFrag + bodyBytes.Length;
        var endHtml = endFrag + Encoding.ASCII.GetByteCount(post);

        // The template bakes the placeholder offsets into its length, so the header size
        // is identical for any set of final offsets - which is what makes this two-pass work.
        var header = Encoding.ASCII.GetBytes(string.Format(head, headerLen, endHtml, startFrag, endFrag) + pre);
        var footer = Encoding.ASCII.GetBytes(post);
        var payload = new byte[header.Length + bodyBytes.Length + footer.Length + 1];
        var i = 0;
        header.CopyTo(payload, i); i += header.Length;
        bodyBytes.CopyTo(payload, i); i += bodyBytes.Length;
        footer.CopyTo(payload, i); i += footer.Length;
        // The trailing zero terminates the block and lies past EndHTML, so no offset counts it.
        payload[i] = 0;
        return payload;
    }

    /// <summary>Recovers the fragment from a CF_HTML payload using its own offsets.</summary>
    public static string? HtmlFragment(string payload)
    {
        int Number(string key)
        {
            var i = payload.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return -1;
            i += key.Length;
            var e = i;
            while (e < payload.Length && char.IsDigit(payload[e])) e++;
            return int.TryParse(payload.AsSpan(i, e - i), out var n) ? n : -1;
        }

        // The offsets count UTF-8 bytes, so they are applied to the re-encoded payload rather than
        // to string indexes. They only line up when the payload was decoded as UTF-8.
        var bytes = Encoding.UTF8.GetBytes(payload);
        // "StartFragment:" with its colon cannot match the "<!--StartFragment-->" comment, which
        // has none.
        var s = Number("StartFragment:");
        var e = Number("EndFragment:");
        if (s >= 0 && e > s && e <= bytes.Length) return Encoding.UTF8.GetString(bytes, s, e - s);

        // Some apps only emit the comment markers; fall back to those.
        var a = payload.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        var b = payload.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        // 20 is the length of "<!--StartFragment-->". With neither usable offsets nor both
        // markers, the whole payload comes back.
        return a >= 0 && b > a ? payload[(a + 20)..b] : payload;
    }
}
