using System;
using System.Windows.Interop;
using Stash.Core;

namespace Stash.Ui;

/// Four optional shortcuts, each registered on its own so that one in use will not hold back the others.
public sealed class Hotkeys : IDisposable
{
	public const int Popup = 0, Plain = 1, QueuePaste = 2, QueueCollect = 3, Count = 4;

	public static readonly string[] Names = { "Open the list", "Paste the last item as plain text",
	                                           "Paste the next item from the queue", "Start or stop collecting into the queue" };

	/// <summary>
	/// The ids run from BaseId to BaseId + 3, one per shortcut. Hook subtracts BaseId to get the
	/// index back.
	/// </summary>
	private const int BaseId = 22432;
	private const int WmHotkey = 0x0312, ModNoRepeat = 0x4000;

	private readonly HwndSource _source;
	/// Which of the four were asked for but are taken by Windows or another app.
	public bool[] Taken { get; } = new bool[Count];
	private readonly bool[] _registered = new bool[Count];

	/// Raised on the UI thread. The second argument is the window that had focus when the key was hit.
	public event Action<int, IntPtr>? Pressed;

	public Hotkeys(string name)
	{
		_source = new HwndSource(new HwndSourceParameters(name)
		{
			ParentWindow = new IntPtr(-3), Width = 0, Height = 0, WindowStyle = 0
		});
		_source.AddHook(Hook);
	}

	/// Register what the settings say. A combination is left out when it is not usable.
	public void Apply(Settings? cfg)
	{
		var wanted = cfg == null
			? new Hotkey?[Count]
			: new Hotkey?[] { cfg.PopupKey, cfg.PlainKey, cfg.QueuePasteKey, cfg.QueueCollectKey };

		for (int i = 0; i < Count; i++)
		{
			// The old combination is released first, so changing a shortcut frees it.
			if (_registered[i]) Native.UnregisterHotKey(_source.Handle, BaseId + i);
			_registered[i] = Taken[i] = false;
			var h = wanted[i];
			// A shortcut with no key or no modifier is skipped and is not reported as taken.
			if (h is null || h.Key == 0 || h.Mods == 0) continue;

			// MOD_NOREPEAT: holding the keys down fires once.
			_registered[i] = Native.RegisterHotKey(_source.Handle, BaseId + i, h.Mods | ModNoRepeat, h.Key);
			Taken[i] = !_registered[i];
			if (Taken[i]) Log.Write($"The shortcut {h} ({Names[i]}) is taken by Windows or another app.");
		}
	}

	public bool Any => Array.Exists(_registered, r => r);

	public void Dispose()
	{
		// Releases every shortcut while the window handle still exists.
		Apply(null);
		_source.Dispose();
	}

	private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		int i = (int)wParam - BaseId;
		if (msg == WmHotkey && i >= 0 && i < Count)
		{
			handled = true;
			// The foreground window is read as the message arrives.
			Pressed?.Invoke(i, Native.GetForegroundWindow());
		}
		return 0;
	}
}
