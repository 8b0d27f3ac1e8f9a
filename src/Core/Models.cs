/*
 * Plain data types shared by the core: stored item rows, the content a paste puts back, source
 * apps, groups and search filters, plus integer constants for kinds, text subtypes and filter
 * types, and the Hotkey and Settings records.
 */
namespace Stash.Core;

public sealed class Item
{
	/// <summary>
	/// Ts is in milliseconds on the same clock as Fmt.NowMs, which export subtracts it from.
	/// </summary>
	public long Id, Ts, Created, GroupId, Size;
	public int Kind, Sub;
	public bool Pinned, HasHtml, HasRtf;
	public long AppId;          // 0 when the source is unknown
	public int W, H;            // image dimensions
	/// <summary>
	/// Image holds a media file name; an empty string means there is none, and the Media loaders
	/// return null for it.
	/// </summary>
	public string Title = "", Preview = "", Image = "";

}

/// <summary>What actually goes back on the clipboard when an item is pasted.</summary>
public sealed class Content
{
	public int Kind;
	public string Text = "", Image = "";
	public string? Html, Rtf;
	/// <summary>
	/// File lists travel as newline-joined Text, matching how import joins them; blank lines are
	/// dropped, and any other kind gives an empty array.
	/// </summary>
	public string[] Files => Kind == Core.Kind.Files
		? Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
		: [];
}

public sealed class SourceApp
{
	public long Id;
	public string Path = "", Name = "";
	public byte[]? Icon;
	/// <summary>
	/// Lower-cased so it compares directly with lower-case exe names such as
	/// Privacy.DefaultExcluded.
	/// </summary>
	public string Exe => System.IO.Path.GetFileName(Path).ToLowerInvariant();
}

public sealed class Group
{
	public long Id;
	public string Name = "";
	public int Count;
}

public sealed class Filter
{
	public string Query = "";
	public int Type = FilterType.All;
	public long AppId;
	public long GroupId;
	public long FromMs, ToMs;
	public bool PinnedOnly;
	public int Offset, Limit = 60;
}

public static class Kind
{
	public const int Text = 0, Image = 1, Files = 2;
}

/// <summary>What a text item reads as; 0 is plain text.</summary>
public static class Sub
{
	public const int Link = 1, Colour = 2, Code = 3;
}

public static class FilterType
{
	/// <summary>
	/// These values are their own scale, not Kind's: Images is 2 while Kind.Image is 1, and All is
	/// -1.
	/// </summary>
	public const int All = -1, Text = 0, Links = 1, Images = 2, Files = 3, Colours = 4, Code = 5;
	public static readonly (string Name, int Value)[] Options =
	[
		("All", All), ("Text", Text), ("Links", Links), ("Images", Images), ("Files", Files),
		("Colours", Colours), ("Code", Code),
	];
}

/// <summary>A key chord as Win32 sees it: modifier flags plus a virtual-key code.</summary>
public sealed class Hotkey
{
	public int Mods { get; set; }
	public int Key { get; set; }

	public Hotkey() { }
	public Hotkey(int mods, int key) { Mods = mods; Key = key; }

	public override string ToString()
	{
		// A Key of 0 marks an unset hotkey, which is what the parameterless constructor leaves.
		if (Key == 0) return "None";
		var parts = new List<string>();
		// Modifier bits are 1 Alt, 2 Ctrl, 4 Shift and 8 Win, printed in Ctrl, Shift, Alt, Win
		// order.
		if ((Mods & 0x2) != 0) parts.Add("Ctrl");
		if ((Mods & 0x4) != 0) parts.Add("Shift");
		if ((Mods & 0x1) != 0) parts.Add("Alt");
		if ((Mods & 0x8) != 0) parts.Add("Win");
		var key = System.Windows.Input.KeyInterop.KeyFromVirtualKey(Key);
		// Digit keys print as the bare digit, so virtual key 0x35 shows "5" rather than "D5".
		parts.Add(key is >= System.Windows.Input.Key.D0 and <= System.Windows.Input.Key.D9
			? ((char)('0' + (key - System.Windows.Input.Key.D0))).ToString() : key.ToString());
		return string.Join("+", parts);
	}
}

public sealed class Settings
{
	public Hotkey PopupKey { get; set; } = new(0x2 | 0x4, 0x56);   // Ctrl+Shift+V
	public Hotkey PlainKey { get; set; } = new();
	public Hotkey QueuePasteKey { get; set; } = new();
	public Hotkey QueueCollectKey { get; set; } = new();
	public int KeepItems { get; set; }
	public int KeepDays { get; set; }
	public int MaxItemMb { get; set; }
	public bool RecordImages { get; set; } = true;
	public bool RecordFiles { get; set; } = true;
	public bool RestoreClipboard { get; set; }
	public string Theme { get; set; } = "system";
	/// <summary>
	/// The defaults are copied into a new list, so editing one settings object leaves the shared
	/// array unchanged.
	/// </summary>
	public List<string> ExcludedApps { get; set; } = [.. Privacy.DefaultExcluded];
	public bool SkipCards { get; set; } = true;
	public bool SkipCodes { get; set; } = true;
	public bool RespectCloudMarker { get; set; } = true;
	public long PausedUntil { get; set; }
}
