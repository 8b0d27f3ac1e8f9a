/*
 * A read-only text box that records a keyboard shortcut. While it has keyboard focus, each key
 * press is turned into a modifier mask and a virtual key code, checked, stored in Value, and then
 * Picked is raised. Focus changes swap the text between a prompt and the current shortcut. Set
 * loads a shortcut without raising Picked.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Stash.Core;

namespace Stash.Ui;

/// <summary>Click, then press the keys. Backspace goes back to off.</summary>
public sealed class HotkeyBox : TextBox
{
	/// <summary>
	/// Bit flags combined into the mask passed to Hotkey; for example, Ctrl+Shift gives 2|4 = 6.
	/// </summary>
	private const int Alt = 1, Ctrl = 2, Shift = 4, Win = 8;

	public event Action? Picked;
	public Hotkey Value { get; private set; } = new();

	public HotkeyBox()
	{
		Style = (System.Windows.Style)System.Windows.Application.Current.FindResource(typeof(TextBox));
		Width = 190;
		IsReadOnly = true;
		IsReadOnlyCaretVisible = false;
		Cursor = Cursors.Hand;
		TextAlignment = System.Windows.TextAlignment.Center;
		ToolTip = "Click, then press the keys. Backspace clears the shortcut.";

		GotKeyboardFocus += (_, _) => Text = "Press the keys…";
		LostKeyboardFocus += (_, _) => Text = Value.ToString();
		PreviewKeyDown += OnKey;
	}

	public void Set(Hotkey value) { Value = new Hotkey(value.Mods, value.Key); Text = Value.ToString(); }

	private void OnKey(object sender, KeyEventArgs e)
	{
		// With Alt held the key arrives as Key.System, and through an input method editor it
		// arrives as ImeProcessed, so the real key is read from SystemKey or ImeProcessedKey.
		var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
		// Tab is left unhandled so focus can still move out of the box.
		if (key == Key.Tab) return;
		e.Handled = true;

		// A lone modifier press waits for the main key.
		if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;

		if (key is Key.Back or Key.Delete)
		{
			Value = new Hotkey(); Text = Value.ToString(); Picked?.Invoke();
			return;
		}
		if (key == Key.Escape) { Keyboard.ClearFocus(); return; }

		int mods = 0;
		if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) mods |= Ctrl;
		if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) mods |= Shift;
		if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) mods |= Alt;
		if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) mods |= Win;
		var vk = KeyInterop.VirtualKeyFromKey(key);

		// Nothing here keeps typing on a bare key, so the recorder has to.
		if ((mods & ~Shift) == 0) { Text = "Add Ctrl, Alt or Win"; return; }
		// virtual key codes: 0x43 is C, 0x56 is V, 0x58 is X
		if (mods == Win && vk == 0x56) { Text = "Win+V belongs to Windows"; return; }
		// Only the exact mask 2 is refused, so Ctrl+Shift+C (6) is accepted.
		if (mods == Ctrl && vk is 0x43 or 0x56 or 0x58) { Text = "That is copy, cut or paste"; return; }

		Value = new Hotkey(mods, vk);
		Text = Value.ToString();
		Picked?.Invoke();
	}
}
