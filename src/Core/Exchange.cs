/*
 * Export and import of items as an indented JSON file shaped by FileModel, GroupModel and
 * ItemModel. Export groups the given items by group, swaps group ids and app ids for names and exe
 * paths, reads each item's content from the database and writes the model. Import checks the
 * file's App marker, creates groups by name, rebuilds each entry as a NewItem with a fresh content
 * hash, adds it, and then restores its pinned flag and age. Each method returns how many items it
 * wrote or added.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Stash.Core;

/// <summary>Moves items between vaults as one file. Vault ids belong to one database, so the file
/// carries names instead and identity is rebuilt through the usual find-by-hash path on import –
/// that is the whole deduplication story: an item already present lands on its own row.</summary>
public static class Exchange
{
	static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	public static int Export(Db db, IEnumerable<Item> items, string file)
	{
		// Group names are keyed by id; an id with no matching group exports as an empty name, and
		// import files empty names under group 0.
		var groups = db.Groups().ToDictionary(g => g.Id, g => g.Name);
		var apps = db.Apps();
		var model = new FileModel() { Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
		var count = 0;

		foreach (var gp in items.GroupBy(i => i.GroupId))
		{
			var group = new GroupModel() { Name = groups.GetValueOrDefault(gp.Key, "") };
			foreach (var item in gp)
			{
				var c = db.Content(item.Id);
				// Items whose content the database cannot return are left out and not counted.
				if (c == null) continue;

				var entry = new ItemModel()
				{
					Title = item.Title, Pinned = item.Pinned, App = apps.GetValueOrDefault(item.AppId)?.Path,
					MinutesAgo = (int)((Fmt.NowMs - item.Ts) / 60000),
				};
				switch (c.Kind)
				{
					case Kind.Image:
						byte[]? png = Media.LoadPng(c.Image);
						// This continue skips the whole item, not just the switch, so an image
						// whose stored bytes are missing is never added or counted.
						if (png == null) continue;
						entry.Kind = "image";
						entry.Png = Convert.ToBase64String(png);
						break;
					case Kind.Files:
						entry.Kind = "files";
						entry.Files = [.. c.Files];
						break;
					default:
						(entry.Text, entry.Html, entry.Rtf) = (c.Text, c.Html, c.Rtf);
						break;
				}
				group.Items.Add(entry);
				count++;
			}
			// Groups left with no items are not written at all.
			if (group.Items.Count > 0) model.Groups.Add(group);
		}

		File.WriteAllText(file, JsonSerializer.Serialize(model, Json));
		return count;
	}

	/// <summary>An item's minutes-ago, when the file carries one, is put back as a timestamp.</summary>
	public static int Import(Db db, string file)
	{
		var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(file))
			?? throw new InvalidDataException("The file is empty.");

		if (model.App != "Stash" || model.Groups == null)
		{
			throw new InvalidDataException("This is not a Stash export file.");
		}

		var added = 0;
		foreach (var group in model.Groups)
		{
			// A blank or whitespace name maps to group id 0 instead of creating a group.
			var gid = string.IsNullOrWhiteSpace(group.Name) ? 0L : db.AddGroup(group.Name);
			foreach (var item in group.Items ?? [])
			{
				NewItem? make = null;
				// Entries that match no branch, such as an unknown kind, an empty file list or
				// empty text, leave make null and are skipped below.
				if (item.Kind == "files" && item.Files is { Count: > 0 })
				{
					var text = string.Join('\n', item.Files);
					// Size counts two bytes per UTF-16 character: the list "a", "b" joins to
					// "a\nb", which is 3 characters and so 6 bytes.
					make = new() { Kind = Kind.Files, Text = text, Hash = Hashing.OfFiles([.. item.Files]), Size = text.Length * 2L };
				}
				else if (item.Kind == "image" && item.Png != null)
				{
					var png = Convert.FromBase64String(item.Png);
					var bitmap = Media.FromPng(png);
					if (bitmap == null) continue;
					make = new() { Kind = Kind.Image, Hash = Media.Hash(bitmap), W = bitmap.PixelWidth, H = bitmap.PixelHeight };
					// Image files are only written when no row already has this pixel hash.
					if (db.FindByHash(make.Hash) == 0) (make.Image, make.Size) = Media.Save(bitmap, png);
				}
				else if (item.Kind == "text" && !string.IsNullOrEmpty(item.Text))
				{
					make = new()
					{
						Kind = Kind.Text, Sub = Classify.Of(item.Text), Text = item.Text,
						Html = item.Html, Rtf = item.Rtf, Hash = Hashing.OfText(item.Text),
						Size = item.Text.Length * 2L + (item.Html?.Length ?? 0) + (item.Rtf?.Length ?? 0),
					};
				}

				if (make == null) continue;
				make.GroupId = gid;
				make.Title = item.Title ?? "";
				// The source app is only linked when its exe exists on this machine.
				if (!string.IsNullOrEmpty(item.App) && File.Exists(item.App))
					make.AppId = db.EnsureApp(item.App, () => Media.DescribeApp(item.App));

				var id = db.Add(make).Id;
				if (item.Pinned) db.SetPinned([id], true);
				// The multiplication runs in long to stay clear of int overflow; 90 minutes sets
				// the timestamp 5,400,000 ms before now.
				if (item.MinutesAgo is { } ago) db.SetWhen(id, Fmt.NowMs - ago * 60000L);
				added++;
			}
		}
		return added;
	}

	/// <summary>
	/// Export writes the App and Format defaults as they stand.
	/// </summary>
	public sealed class FileModel
	{
		public string App { get; set; } = "Stash";
		public int Format { get; set; } = 1;
		public string Exported { get; set; } = "";
		public List<GroupModel> Groups { get; set; } = [];
	}

	public sealed class GroupModel
	{
		public string Name { get; set; } = "";
		public List<ItemModel> Items { get; set; } = [];
	}

	public sealed class ItemModel
	{
		public string Kind { get; set; } = "text";
		public string Title { get; set; } = "";
		public bool Pinned { get; set; }

		public string? Text { get; set; }
		public string? Html { get; set; }
		public string? Rtf { get; set; }
		public List<string>? Files { get; set; }
		public string? Png { get; set; }    // base64; text and files travel as themselves
		public string? App { get; set; }
		/// <summary>
		/// When null, the item keeps the timestamp it was given by Add.
		/// </summary>
		public int? MinutesAgo { get; set; }
	}
}
