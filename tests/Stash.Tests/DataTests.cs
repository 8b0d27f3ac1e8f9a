/*
 * Tests pin down the history store's behaviour from outside. Each test opens a store from Fresh(),
 * adds items, moves their times with SetWhen and checks the ids, counts and content that come
 * back. Lists come newest first unless pinned items or a group's title order say otherwise. Some
 * tests reopen the store with new Db() to show that what was written survives, and some work on
 * the sealed picture files through Vault and Media directly.
 */
using System.Text;
using System.Text.Json;
using Stash.Core;
using Xunit;
using static Stash.Tests.Setup;

namespace Stash.Tests;

public class DataTests
{
    /// <summary>
    /// These are milliseconds, the unit Fmt.NowMs and SetWhen use.
    /// </summary>
    const long Hour = 3_600_000, Day = 86_400_000;

    [Fact]
    public void Recording_again_keeps_one_row_on_top_and_the_file_is_encrypted()
    {
        long id;
        using (var db = Fresh())
        {
            id = db.Add(Text("Meet Dana at the north gate")).Id;
            var other = db.Add("Something copied later");
            // Back-dating the first item below the second makes its return to the top observable.
            db.SetWhen(id, Fmt.NowMs - 2 * Hour);
            db.SetWhen(other, Fmt.NowMs - Hour);

            var again = db.Add(Text("Meet Dana at the north gate", "Plan", "<b>Meet</b>"));

            // Adding the same text again returns the existing id and false, and the total stays at
            // 2. So a repeat updates the row, taking the new title and HTML, instead of inserting
            // a new one.
            Assert.Equal((id, false), again);
            Assert.Equal(2, db.Totals().Total);
            var top = db.List(new Filter())[0];
            Assert.Equal((id, "Plan", true), (top.Id, top.Title, top.HasHtml));
        }

        // Neither the database file nor its -wal companion, where present, may hold the plain
        // text; reopening then shows the text still reads back.
        foreach (var file in new[] { Paths.DbFile, Paths.DbFile + "-wal" }.Where(File.Exists))
            Assert.DoesNotContain("north gate", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        using var reopened = new Db();
        Assert.Equal("Meet Dana at the north gate", reopened.Content(id)!.Text);
    }

    [Fact]
    public void History_search_and_filters()
    {
        using var db = Fresh();
        var report = db.Add("Quarterly report draft");
        var link = db.Add("https://example.com/report");
        var titled = db.Add("body text", "Report notes");
        var percent = db.Add("100% done");
        var hundred = db.Add("100 done");
        var underscore = db.Add("a_b");
        db.Add("axb");
        var colour = db.Add("#F2A63B");
        var code = db.Add("var total = sum(items);\nreturn total;");
        var image = db.Add(new NewItem { Kind = Kind.Image, Hash = "i:1x1:00", W = 1, H = 1 }).Id;
        var files = db.Add(new NewItem { Kind = Kind.Files, Text = @"C:\a.txt", Hash = Hashing.OfFiles([@"C:\a.txt"]) }).Id;

        // Every term must appear, in the text or the title; % and _ are plain characters.
        Assert.Equal([report], db.Ids(new Filter { Query = "report draft" }));
        // Case is ignored and titles count: "REPORT" finds the titled item by its title and the
        // other two by their text, newest first.
        Assert.Equal([titled, link, report], db.Ids(new Filter { Query = "REPORT" }));
        Assert.Equal([percent], db.Ids(new Filter { Query = "100%" }));
        Assert.Equal([hundred, percent], db.Ids(new Filter { Query = "100" }));
        Assert.Equal([underscore], db.Ids(new Filter { Query = "a_b" }));

        // Nine of the eleven items are text. Links, colours and code still count as text, and only
        // the image and the files item do not.
        Assert.Equal(9, db.Count(new Filter { Type = FilterType.Text }));
        Assert.Equal([link], db.Ids(new Filter { Type = FilterType.Links }));
        Assert.Equal([image], db.Ids(new Filter { Type = FilterType.Images }));
        Assert.Equal([files], db.Ids(new Filter { Type = FilterType.Files }));
        Assert.Equal([colour], db.Ids(new Filter { Type = FilterType.Colours }));
        Assert.Equal([code], db.Ids(new Filter { Type = FilterType.Code }));

        var app = db.EnsureApp(@"C:\Tools\notes.exe", () => ("Notes", null));
        // The describing callback throws, so the second call passing proves that a known program
        // path returns its id without being described again.
        Assert.Equal(app, db.EnsureApp(@"C:\Tools\notes.exe", () => throw new InvalidOperationException("described twice")));
        var fromApp = db.Add(new NewItem { Kind = Kind.Text, Text = "from notes", Hash = Hashing.OfText("from notes"), AppId = app }).Id;
        Assert.Equal([fromApp], db.Ids(new Filter { AppId = app }));

        var now = Fmt.NowMs;
        db.SetWhen(report, now - 3 * Day);
        db.SetWhen(link, now - 10 * Day);
        // Only report, at 3 days ago, falls between 5 days and 1 day ago. Link, at 10 days, is too
        // old, and the rest are newer.
        Assert.Equal([report], db.Ids(new Filter { FromMs = now - 5 * Day, ToMs = now - Day }));

        db.SetPinned([link], true);
        // Pinning lifts link to the top although it is the oldest item.
        Assert.Equal(link, db.List(new Filter())[0].Id);
    }

    [Fact]
    public void Quick_list_tabs_pinned_and_a_group_in_title_order()
    {
        using var db = Fresh();
        var group = db.AddGroup("Replies");
        var b = db.Add(Text("second reply", "b")).Id;
        var untitled = db.Add("untitled reply");
        var a = db.Add(Text("first reply", "A")).Id;
        var loose = db.Add("not in a group");
        db.SetGroup([b, untitled, a], group);
        db.SetPinned([loose], true);

        Assert.Equal([loose], db.Ids(new Filter { PinnedOnly = true }));
        // Titled items come in title order, A before b, and the untitled one comes after them.
        Assert.Equal([a, b, untitled], db.Ids(new Filter { GroupId = group }));
    }

    [Fact]
    public void Editing_classifies_again_drops_formatting_and_replaces_a_twin()
    {
        using var db = Fresh();
        var id = db.Add(Text("old words", html: "<i>old words</i>", rtf: @"{\rtf1 old words}")).Id;
        var twin = db.Add("https://example.com");

        // Editing to text another item already holds removes that other item. The edit also drops
        // the HTML and RTF and classifies the text again.
        db.UpdateText(id, "https://example.com");

        var c = db.Content(id)!;
        Assert.Equal(("https://example.com", null, null), (c.Text, c.Html, c.Rtf));
        Assert.Equal(Sub.Link, db.Get(id)!.Sub);
        Assert.Null(db.Get(twin));
    }

    [Fact]
    public void Deleting_a_range_clearing_and_the_limits_spare_pinned_and_grouped_items()
    {
        using var db = Fresh();
        var now = Fmt.NowMs;
        long Old(string text, long ago) { var id = db.Add(text); db.SetWhen(id, now - ago); return id; }
        var plain = Old("plain", 2 * Day);
        var pinned = Old("pinned", 2 * Day);
        var grouped = Old("grouped", 2 * Day);
        var outside = Old("outside", 9 * Day);
        db.SetPinned([pinned], true);
        db.SetGroup([grouped], db.AddGroup("Kept"));

        // Of the three items in the range, the pinned one and the grouped one are counted as kept.
        Assert.Equal(2, db.CountKept(now - 3 * Day, now - Day));
        Assert.Equal(1, db.DeleteRange(now - 3 * Day, now - Day, everything: false));
        Assert.Null(db.Get(plain));
        // With everything set to true, the two spared items go too; the item at 9 days, outside
        // the range, stays.
        Assert.Equal(2, db.DeleteRange(now - 3 * Day, now - Day, everything: true));
        Assert.NotNull(db.Get(outside));

        var keep = Old("keep pinned", 9 * Day);
        db.SetPinned([keep], true);
        // With a 7-day limit only the unpinned item at 9 days is removed; the pinned one at 9 days
        // stays.
        Assert.Equal(1, db.Purge(new Settings { KeepDays = 7 }));
        Assert.Equal([keep], db.Ids(new Filter()));

        var newer = Old("newer", Hour);
        var newest = Old("newest", 0);
        Old("oldest", 2 * Hour);
        // Three unpinned items face a limit of 2, so only the oldest goes; the pinned item is not
        // counted toward the limit.
        Assert.Equal(1, db.Purge(new Settings { KeepItems = 2 }));
        Assert.Equal([keep, newest, newer], db.Ids(new Filter()));

        // Clearing removes the two unpinned items and keeps the pinned one.
        Assert.Equal(2, db.ClearHistory());
        Assert.Equal([keep], db.Ids(new Filter()));
    }

    [Fact]
    public void Groups_are_found_by_name_and_deleted_with_or_without_their_items()
    {
        using var db = Fresh();
        var group = db.AddGroup("Addresses");
        // Names match after trimming and ignoring case, so this returns the first group's id.
        Assert.Equal(group, db.AddGroup(" addresses "));
        var item = db.Add("12 Harbour Road");
        db.SetGroup([item], group);

        db.DeleteGroup(group, withItems: false);
        Assert.Empty(db.Groups());
        // When a group is deleted without its items, its members remain with group id 0.
        Assert.Equal(0, db.Get(item)!.GroupId);

        var second = db.AddGroup("Codes");
        db.SetGroup([item], second);
        db.DeleteGroup(second, withItems: true);
        Assert.Null(db.Get(item));
    }

    [Fact]
    public void Deleting_everything_leaves_no_item_app_group_or_picture()
    {
        using var db = Fresh();
        Vault.WriteFile(Media.ImagePath("pic"), [1, 2, 3]);
        Vault.WriteFile(Media.ThumbPath("pic"), [4]);
        db.Add(new NewItem { Kind = Kind.Image, Image = "pic", Hash = "i:pic", AppId = db.EnsureApp(@"C:\paint.exe", () => ("Paint", null)) });
        db.SetGroup([db.Add("snippet")], db.AddGroup("Group"));

        db.DeleteEverything();

        // Totals holds four counts, and all of them must be zero.
        Assert.Equal((0L, 0L, 0L, 0L), db.Totals());
        Assert.Empty(db.Groups());
        Assert.Empty(Directory.GetFiles(Paths.ImagesDir));
        Assert.Empty(Directory.GetFiles(Paths.ThumbsDir));
    }

    [Fact]
    public void Stored_pictures_are_sealed_and_a_damaged_or_missing_file_reads_as_none()
    {
        var file = Media.ImagePath("sealed");
        Vault.WriteFile(file, Encoding.UTF8.GetBytes("picture bytes"));
        Assert.DoesNotContain("picture bytes", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal("picture bytes", Encoding.UTF8.GetString(Vault.ReadFile(file)!));

        var bytes = File.ReadAllBytes(file);
        // Flipping one bit of the last sealed byte makes the authentication tag fail, so ReadFile
        // returns null instead of altered bytes.
        bytes[^1] ^= 1;
        File.WriteAllBytes(file, bytes);
        Assert.Null(Vault.ReadFile(file));
        // A picture that was never written also reads as null.
        Assert.Null(Media.LoadPng("missing"));
    }

    [Fact]
    public void Settings_start_from_defaults_and_survive_a_round_trip()
    {
        using var db = Fresh();
        var cfg = db.LoadSettings();
        // Before any save, LoadSettings yields the defaults, and the three other shortcuts default
        // to key 0.
        Assert.Equal((0x6, 0x56), (cfg.PopupKey.Mods, cfg.PopupKey.Key));
        Assert.Equal([0, 0, 0], new[] { cfg.PlainKey.Key, cfg.QueuePasteKey.Key, cfg.QueueCollectKey.Key });
        Assert.Equal(Privacy.DefaultExcluded, cfg.ExcludedApps);
        Assert.True(cfg.RecordImages && cfg.RecordFiles && cfg.SkipCards && cfg.SkipCodes && cfg.RespectCloudMarker);
        Assert.Equal(("system", 0, 0, 0), (cfg.Theme, cfg.KeepItems, cfg.KeepDays, cfg.MaxItemMb));

        cfg.PlainKey = new Hotkey(0x3, 0x42);
        cfg.ExcludedApps = ["notes.exe"];
        cfg.Theme = "dark";
        cfg.KeepDays = 30;
        cfg.PausedUntil = 1234;
        db.SaveSettings(cfg);

        // A new Db reads the saved values back from the file, not from the first instance.
        using var reopened = new Db();
        var back = reopened.LoadSettings();
        Assert.Equal((0x3, 0x42), (back.PlainKey.Mods, back.PlainKey.Key));
        Assert.Equal(["notes.exe"], back.ExcludedApps);
        Assert.Equal(("dark", 30, 1234L), (back.Theme, back.KeepDays, back.PausedUntil));
    }

    [Fact]
    public void Export_writes_groups_by_name_with_every_kind_of_item()
    {
        using var db = Fresh();
        byte[] png = [137, 80, 78, 71, 1, 2, 3];
        Vault.WriteFile(Media.ImagePath("shot"), png);
        var group = db.AddGroup("Work");
        var rich = db.Add(Text("hello", "Greeting", "<b>hello</b>", @"{\rtf1 hello}")).Id;
        db.SetGroup([rich], group);
        var app = db.EnsureApp(@"C:\Tools\notes.exe", () => ("Notes", null));
        var files = db.Add(new NewItem { Kind = Kind.Files, Text = "C:\\a.txt\nC:\\b.txt", Hash = "f:ab", AppId = app }).Id;
        db.SetWhen(files, Fmt.NowMs - 2 * Hour);
        db.Add(new NewItem { Kind = Kind.Image, Image = "shot", Hash = "i:shot" });
        var file = Path.Combine(Paths.BaseDir, "export.stash.json");

        // Export returns how many items it wrote: the text, the files and the image item.
        Assert.Equal(3, Exchange.Export(db, db.List(new Filter()), file));

        var json = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal("Stash", json.GetProperty("App").GetString());
        var groups = json.GetProperty("Groups").EnumerateArray().ToDictionary(g => g.GetProperty("Name").GetString()!, g => g.GetProperty("Items"));
        var text = groups["Work"][0];
        Assert.Equal(("text", "Greeting", "hello", "<b>hello</b>", @"{\rtf1 hello}"),
            (text.GetProperty("Kind").GetString(), text.GetProperty("Title").GetString(), text.GetProperty("Text").GetString(),
             text.GetProperty("Html").GetString(), text.GetProperty("Rtf").GetString()));
        // Items in no group are exported under a group with an empty name.
        var loose = groups[""].EnumerateArray().ToDictionary(i => i.GetProperty("Kind").GetString()!);
        // The newline-separated paths come out as a JSON array, and the files item, back-dated 2
        // hours, exports MinutesAgo as 120.
        Assert.Equal(["C:\\a.txt", "C:\\b.txt"], loose["files"].GetProperty("Files").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal((@"C:\Tools\notes.exe", 120), (loose["files"].GetProperty("App").GetString(), loose["files"].GetProperty("MinutesAgo").GetInt32()));
        // The picture is written as Base64 of the unsealed bytes, which match the bytes given to
        // Vault.WriteFile.
        Assert.Equal(Convert.ToBase64String(png), loose["image"].GetProperty("Png").GetString());
    }
}
