using System.Runtime.InteropServices;
using System.Text;

namespace Stash.Core;

/// <summary>The Win32 calls behind the capture, the shortcuts, the list and the paste.</summary>
public static class Native
{
    /// <summary>
    /// Sent to windows registered as clipboard format listeners each time the clipboard changes.
    /// </summary>
    public const int WM_CLIPBOARDUPDATE = 0x031D;

    [StructLayout(LayoutKind.Sequential)]
    public struct Point { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        /// <summary>
        /// Size must hold the struct's size before GetGUIThreadInfo is called; Anchor sets it.
        /// </summary>
        public int Size, Flags;
        public nint Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public Rect CaretRect;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyInput
    {
        public int Type;            // INPUT_KEYBOARD
        public KeyData Key;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyData
    {
        public ushort Vk, Scan;
        public uint Flags, Time;
        public nint Extra;
        /// <summary>
        /// SendInput rejects the call when the size passed differs from sizeof(INPUT). This padding
        /// makes KeyInput that size.
        /// </summary>
        private readonly int _pad1, _pad2;  // the INPUT union is as large as its mouse member
    }

    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref Point point);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, KeyInput[] inputs, int size);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint hwnd, int id, int mods, int vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(nint icon);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(nint token, int kind, out int value, int size, out int returned);

    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION and TOKEN_QUERY. The limited right opens more processes
    /// than the full query right does.
    /// </summary>
    private const uint QueryLimited = 0x1000, TokenQuery = 0x0008;

    public static uint ProcessOf(nint hwnd)
    {
        // No window means pid 0, which PathOf answers with "".
        if (hwnd == 0) return 0;
        GetWindowThreadProcessId(hwnd, out var pid);
        return pid;
    }

    /// <summary>The program file of a process; "" when unknown.</summary>
    public static string PathOf(uint pid)
    {
        if (pid == 0) return "";
        var process = OpenProcess(QueryLimited, false, pid);
        if (process == 0) return "";
        try
        {
            var name = new StringBuilder(1024);
            var size = name.Capacity;
            // size goes in as the buffer length and comes back as the name's length. A path longer
            // than 1024 characters fails and gives "".
            return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : "";
        }
        finally { CloseHandle(process); }
    }

    public static bool SelfElevated => Environment.IsPrivilegedProcess;

    /// <summary>Whether a window's process runs as administrator. A token this process may not
    /// even read belongs to a higher one.</summary>
    public static bool Elevated(nint hwnd)
    {
        // When the process does not open at all, it counts as not elevated.
        var process = OpenProcess(QueryLimited, false, ProcessOf(hwnd));
        if (process == 0) return false;
        try
        {
            // An unreadable token counts as elevated, so the paste stops at the "Press Ctrl+V"
            // note instead of sending keys.
            if (!OpenProcessToken(process, TokenQuery, out var token)) return true;
            // 20 is TokenElevation. The answer is a 4-byte value, nonzero when elevated.
            try { return GetTokenInformation(token, 20 /* TokenElevation */, out var elevated, 4, out _) && elevated != 0; }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(process); }
    }

    /// <summary>Brings a window forward with the keyboard. Windows only lets the thread that has
    /// the input do that, so borrow its input for the moment.</summary>
    public static void Focus(nint hwnd)
    {
        if (hwnd == 0) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9);   // SW_RESTORE
        var mine = GetCurrentThreadId();
        var front = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        // Attaching to this thread itself would fail, and 0 means no window is in front. attach
        // records whether it succeeded, so only a real attach is undone.
        var attach = front != 0 && front != mine && AttachThreadInput(mine, front, true);
        SetForegroundWindow(hwnd);
        // Detach at once so this thread does not go on sharing input state with the other.
        if (attach) AttachThreadInput(mine, front, false);
    }

    /// <summary>Where to open the list for a window: under its caret where it shows one, else at the mouse pointer.</summary>
    public static Point Anchor(nint hwnd)
    {
        var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
        // Caret is nonzero only while that thread shows a system caret.
        if (hwnd != 0 && GetGUIThreadInfo(GetWindowThreadProcessId(hwnd, out _), ref info) && info.Caret != 0)
        {
            var p = new Point { X = info.CaretRect.Left, Y = info.CaretRect.Bottom };
            // CaretRect is in the caret window's client coordinates. Bottom-left puts the list
            // just below the line being typed.
            if (ClientToScreen(info.Caret, ref p)) return p;
        }
        GetCursorPos(out var mouse);
        return mouse;
    }

    /// <summary>Presses Ctrl+V for the window in front. Modifiers still held from the shortcut are let go
    /// after Ctrl is down, so that releasing Alt or Win opens no menu.</summary>
    public static void PressPaste()
    {
        const ushort Ctrl = 0x11, V = 0x56;
        const uint Up = 0x0002;
        KeyInput Key(ushort vk, uint flags) => new() { Type = 1, Key = new KeyData { Vk = vk, Flags = flags } };
        var keys = new List<KeyInput> { Key(Ctrl, 0) };
        // A negative result means the key is down now. Shift is let go as well, so the target sees
        // Ctrl+V and not Ctrl+Shift+V.
        foreach (ushort held in new ushort[] { 0x10, 0x12, 0x5B, 0x5C })   // Shift, Alt, left and right Win
            if (GetAsyncKeyState(held) < 0) keys.Add(Key(held, Up));
        // V goes down and up while Ctrl is held, and Ctrl goes up last.
        keys.AddRange([Key(V, 0), Key(V, Up), Key(Ctrl, Up)]);
        // A single call, so the whole sequence goes in unbroken by keys the user presses
        // meanwhile.
        SendInput((uint)keys.Count, [.. keys], Marshal.SizeOf<KeyInput>());
    }
}
