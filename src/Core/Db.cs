/*
 * Stores clipboard history in a single SQLite database: items, the apps they came from, named
 * groups, and a small key/value state table. All work goes through one connection guarded by one
 * lock. Cmd builds parameterised commands, while Exec, Scalar and Batch run them under the lock.
 * Because C# locks are re-entrant, public methods can hold the lock across several of these
 * helpers, and Batch can wrap several statements in one transaction. Deletions pass through
 * DeleteWhere, which collects the image paths inside the transaction and removes the files only
 * after the commit.
 */
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stash.Core;

public sealed class Db : IDisposable
{
    /// <summary>
    /// The one connection for the object's lifetime; every statement must run under _gate, because
    /// the connection is shared across calls.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// The column order here is what Read depends on: position 8 is a preview holding only the
    /// first 700 characters of text, and positions 10 and 11 are 0/1 flags for whether html and rtf
    /// are stored, not the formats themselves.
    /// </summary>
    private const string Columns = "id, kind, sub, ts, created, pinned, group_id, title, substr(text, 1, 700), size, html IS NOT NULL, rtf IS NOT NULL, app_id, image, w, h";
    /// <summary>
    /// Taken by every helper and by public methods that chain several statements, so a lookup and
    /// the write that depends on it happen without interleaving.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        // The data directory has to exist before SQLite can create the file at Paths.DbFile.
        Paths.EnsureDataDir();

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Paths.DbFile,
            Pooling = false
        };
        _connection = new SqliteConnection(builder.ToString());
        _connection.Open();

        // The database is keyed with a raw key (x'hex'), which has to be set
        // before any other statement.
        Exec("PRAGMA key = \"x'" + Convert.ToHexString(Vault.Key) + "'\";");
        // WAL with synchronous=NORMAL lets reads proceed during writes, busy_timeout waits up to
        // 5000 ms on a locked file, and secure_delete overwrites deleted content instead of
        // leaving it in free pages.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000; PRAGMA secure_delete=ON;");
        // Every statement uses IF NOT EXISTS, so this runs on each start and only creates what is
        // missing. The UNIQUE hash column is what Add and UpdateText rely on to keep one row per
        // distinct content.
        Exec("""
             CREATE TABLE IF NOT EXISTS items (id INTEGER PRIMARY KEY AUTOINCREMENT, kind INTEGER NOT NULL, sub INTEGER NOT NULL DEFAULT 0,
                 ts INTEGER NOT NULL, created INTEGER NOT NULL, pinned INTEGER NOT NULL DEFAULT 0, group_id INTEGER NOT NULL DEFAULT 0,
                 title TEXT NOT NULL DEFAULT '', text TEXT NOT NULL DEFAULT '', html TEXT, rtf TEXT, size INTEGER NOT NULL DEFAULT 0,
                 app_id INTEGER NOT NULL DEFAULT 0, image TEXT NOT NULL DEFAULT '', w INTEGER NOT NULL DEFAULT 0, h INTEGER NOT NULL DEFAULT 0,
                 hash TEXT NOT NULL UNIQUE);
             CREATE INDEX IF NOT EXISTS items_ts ON items (ts);
             CREATE INDEX IF NOT EXISTS items_group ON items (group_id);
             CREATE TABLE IF NOT EXISTS apps (id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL UNIQUE, name TEXT NOT NULL, icon BLOB);
             CREATE TABLE IF NOT EXISTS groups (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, pos INTEGER NOT NULL DEFAULT 0);
             CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
             """);
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// A null value is bound as DBNull, so passing null for html, rtf or icon stores SQL NULL.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string Name, object? Value)[] args)
    {
        var c = _connection.CreateCommand();
        c.CommandText = sql;
        foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return c;
    }

    private int Exec(string sql, params (string Name, object? Value)[] args)
    {
        lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteNonQuery(); }
    }

    private long Scalar(string sql, params (string Name, object? Value)[] args)
    {
        // A NULL result or no row gives 0. Since AUTOINCREMENT ids start at 1, callers treat 0 as
        // "not found".
        lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteScalar() is long v ? v : 0; }
    }

    /// <summary>
    /// Holds the lock for the whole transaction, so no other thread's statement can land between
    /// BEGIN and COMMIT. On any exception it rolls back and rethrows.
    /// </summary>
    private void Batch(Action work)
    {
        lock (_gate)
        {
            Exec("BEGIN");
            try { work(); Exec("COMMIT"); } catch { Exec("ROLLBACK"); throw; }
        }
    }

    /// <summary>
    /// Builds the literal list for an IN clause. This is only ever called with numeric ids, never
    /// with text.
    /// </summary>
    private static string In(IEnumerable<long> ids) => string.Join(",", ids);

    // --- state ---

    public void SetState<T>(string key, T value)
        => Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value)));

    /// <summary>
    /// Yields null when the key is absent or the stored JSON no longer deserialises into T, so
    /// callers can fall back to a default, as LoadSettings does.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            if (c.ExecuteScalar() is not string json) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<T>(json); } catch { return null; }
        }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // --- apps ---

    /// <summary>Returns the id for an app, registering it on first sight together
    /// with its icon.</summary>
    public long EnsureApp(string path, Func<(string Name, byte[]? Icon)> describe)
    {
        // An empty path means no known source, and it maps to app id 0.
        if (path == "") return 0;
        lock (_gate)
        {
            // The lookup and the insert share one lock hold, so describe runs only on first sight
            // of a path and two threads cannot both register it.
            var id = Scalar("SELECT id FROM apps WHERE path = @p", ("@p", path));
            if (id != 0) return id;

            var (name, icon) = describe();
            using var c = Cmd("INSERT INTO apps (path, name, icon) VALUES (@p, @n, @i); SELECT last_insert_rowid();",
                ("@p", path), ("@n", name), ("@i", icon));
            return c.ExecuteScalar() is long v ? v : 0;
        }
    }

    /// <summary>
    /// The result is keyed by app id so item rows can resolve their AppId. The icon is null when
    /// none was stored.
    /// </summary>
    public Dictionary<long, SourceApp> Apps()
    {
        var d = new Dictionary<long, SourceApp>();
        lock (_gate)
        {
            using var c = Cmd("SELECT id, path, name, icon FROM apps");
            using var r = c.ExecuteReader();
            while (r.Read()) d[r.GetInt64(0)] = new SourceApp
            {
                Id = r.GetInt64(0), Path = r.GetString(1), Name = r.GetString(2), Icon = r.IsDBNull(3) ? null : (byte[])r[3]
            };
        }
        return d;
    }

    // --- items ---

    private static Item Read(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Kind = r.GetInt32(1),
        Sub = r.GetInt32(2),
        Ts = r.GetInt64(3),
        Created = r.GetInt64(4),
        Pinned = r.GetInt64(5) != 0,
        GroupId = r.GetInt64(6),
        Title = r.GetString(7),
        Preview = r.GetString(8),
        Size = r.GetInt64(9),
        HasHtml = r.GetInt64(10) != 0,
        HasRtf = r.GetInt64(11) != 0,
        AppId = r.GetInt64(12),
        Image = r.GetString(13),
        W = r.GetInt32(14),
        H = r.GetInt32(15)
    };

    /// <summary>
    /// Returns 0 when no item has this hash.
    /// </summary>
    public long FindByHash(string hash)
        => Scalar("SELECT id FROM items WHERE hash = @h", ("@h", hash));

    /// <summary>Insert or refresh an item. The newer copy wins: the stored ts is
    /// bumped and the representations travel with it (which also mends rows
    /// captured before richer formats were kept).</summary>
    public (long Id, bool New) Add(NewItem n)
    {
        // The same timestamp serves as ts and created for a new row, and as the refreshed ts for
        // an existing one.
        var now = Fmt.NowMs;

        lock (_gate)
        {
            var existing = FindByHash(n.Hash);
            // For a duplicate, only ts always changes. A zero app or group id, an empty title, or
            // a null html or rtf leaves the stored value as it was, so a later capture with less
            // information never erases an earlier one. Text, kind and size stay untouched because
            // an equal hash means equal content.
            if (existing != 0)
            {
                Exec("""
                     UPDATE items SET ts = @ts, app_id = CASE WHEN @a = 0 THEN app_id ELSE @a END,
                          html = coalesce(@html, html), rtf = coalesce(@rtf, rtf),
                          group_id = CASE WHEN @g = 0 THEN group_id ELSE @g END,
                          title = CASE WHEN @t = '' THEN title ELSE @t END
                     WHERE id = @id
                     """,
                    ("@ts", now), ("@a", n.AppId), ("@html", n.Html), ("@rtf", n.Rtf), ("@g", n.GroupId), ("@t", n.Title), ("@id", existing));
                return (existing, false);
            }

            using var c = Cmd("""
                INSERT INTO items (kind, sub, ts, created, group_id, title, text, html, rtf, size, app_id, image, w, h, hash)
                VALUES (@k, @s, @ts, @ts, @g, @t, @text, @html, @rtf, @size, @a, @img, @w, @h, @hash);
                SELECT last_insert_rowid();
                """,
                ("@k", n.Kind), ("@s", n.Sub), ("@ts", now), ("@g", n.GroupId), ("@t", n.Title), ("@text", n.Text),
                ("@html", n.Html), ("@rtf", n.Rtf), ("@size", n.Size), ("@a", n.AppId), ("@img", n.Image),
                ("@w", n.W), ("@h", n.H), ("@hash", n.Hash));
            return (c.ExecuteScalar() is long v ? v : 0, true);
        }
    }

    /// <summary>
    /// Builds an AND chain starting from "1 = 1", so each optional condition can simply append.
    /// Zero or false in a filter field means "no restriction".
    /// </summary>
    private static (string Sql, List<(string, object?)> Args) Where(Filter f)
    {
        var sql = new StringBuilder("1 = 1");
        var args = new List<(string, object?)>();

        // Kind values used here: 0 is text, 1 is images, 2 is files. Sub refines text into links
        // (1), colours (2) and code (3).
        sql.Append(f.Type switch
        {
            FilterType.Text => " AND kind = 0",
            FilterType.Links => " AND kind = 0 AND sub = 1",
            FilterType.Images => " AND kind = 1",
            FilterType.Files => " AND kind = 2",
            FilterType.Colours => " AND kind = 0 AND sub = 2",
            FilterType.Code => " AND kind = 0 AND sub = 3",
            _ => ""
        });

        if (f.AppId != 0)
        {
            sql.Append(" AND app_id = @app");
            args.Add(("@app", f.AppId));
        }

        if (f.FromMs != 0)
        {
            sql.Append(" AND ts >= @from");
            args.Add(("@from", f.FromMs));
        }

        if (f.ToMs != 0)
        {
            sql.Append(" AND ts < @to");
            args.Add(("@to", f.ToMs));
        }

        if (f.PinnedOnly) sql.Append(" AND pinned = 1");

        if (f.GroupId != 0)
        {
            sql.Append(" AND group_id = @grp");
            args.Add(("@grp", f.GroupId));
        }

        // Whitespace-separated terms, all of which must appear (in the content or
        // the title). Terms are capped so the generated SQL stays small.
        var i = 0;
        // For example, the query "foo 50%" gives @q0 = "%foo%" and @q1 = "%50\%%". The backslash
        // escapes make %, _ and \ match literally. Any terms after the eighth are dropped.
        foreach (var term in f.Query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(8))
        {
            var name = "@q" + i++;
            sql.Append($" AND (text LIKE {name} ESCAPE '\\' OR title LIKE {name} ESCAPE '\\')");
            args.Add((name, "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%"));
        }

        return (sql.ToString(), args);
    }

    public List<Item> List(Filter f)
    {
        var (where, args) = Where(f);
        // Inside a group, titled items sort first by title, ignoring case, with untitled ones
        // after them. The history view puts pinned items first, then the newest. Id breaks ties,
        // so paging stays stable.
        var order = f.GroupId != 0
            ? "CASE WHEN title = '' THEN 1 ELSE 0 END, title COLLATE NOCASE, id"
            : "pinned DESC, ts DESC, id DESC";
        args.Add(("@limit", f.Limit));
        args.Add(("@offset", f.Offset));

        var list = new List<Item>();
        lock (_gate)
        {
            using var c = Cmd($"SELECT {Columns} FROM items WHERE {where} ORDER BY {order} LIMIT @limit OFFSET @offset", args.ToArray());
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
        }
        return list;
    }

    /// <summary>
    /// Uses the same Where as List but ignores Limit and Offset, so it gives the total number of
    /// matches for paging.
    /// </summary>
    public long Count(Filter f)
    {
        var (where, args) = Where(f);
        return Scalar($"SELECT count(*) FROM items WHERE {where}", args.ToArray());
    }

    public Item? Get(long id)
    {
        lock (_gate)
        {
            using var c = Cmd($"SELECT {Columns} FROM items WHERE id = @id", ("@id", id));
            using var r = c.ExecuteReader();
            return r.Read() ? Read(r) : null;
        }
    }

    /// <summary>Everything needed to put an item back on the clipboard: the text,
    /// the richer formats where they were kept, or the path of an image file.</summary>
    public Content? Content(long id)
    {
        lock (_gate)
        {
            // Returns the full text rather than the 700-character preview Read gives, plus the
            // html and rtf bodies, each of which may be null.
            using var c = Cmd("SELECT kind, text, html, rtf, image FROM items WHERE id = @id", ("@id", id));
            using var r = c.ExecuteReader();
            return r.Read() ? new Content
            {
                Kind = r.GetInt32(0),
                Text = r.GetString(1),
                Html = r.IsDBNull(2) ? null : r.GetString(2),
                Rtf = r.IsDBNull(3) ? null : r.GetString(3),
                Image = r.GetString(4)
            } : null;
        }
    }

    /// <summary>
    /// Returns 0 when the table is empty.
    /// </summary>
    public long LatestId()
        => Scalar("SELECT id FROM items ORDER BY ts DESC, id DESC LIMIT 1");

    // --- editing ---

    public void SetPinned(IEnumerable<long> ids, bool pinned)
        => Exec($"UPDATE items SET pinned = @p WHERE id IN ({In(ids)})", ("@p", pinned ? 1 : 0));

    public void SetGroup(IEnumerable<long> ids, long group)
        => Exec($"UPDATE items SET group_id = @g WHERE id IN ({In(ids)})", ("@g", group));

    /// <summary>
    /// The title is trimmed, so a title of only spaces is stored as '' and counts as untitled in
    /// List's ordering.
    /// </summary>
    public void SetTitle(long id, string title)
        => Exec("UPDATE items SET title = @t WHERE id = @id", ("@t", title.Trim()), ("@id", id));

    /// <summary>Editing a card's text keeps it on the same element (id, position,
    /// pin) but makes it a plain text item — the richer formats no longer describe
    /// what it holds.</summary>
    public void UpdateText(long id, string text)
    {
        // The hash is recomputed from the new text so that later captures of the same text find
        // this row.
        var hash = Hashing.OfText(text);

        Batch(() =>
        {
            // Another item may already carry this exact text; keeping both would
            // make two cards identical, so the edited one wins.
            var other = FindByHash(hash);
            // This runs before the UPDATE, because otherwise setting the hash would violate its
            // UNIQUE constraint and roll back the batch.
            if (other != 0 && other != id) Exec("DELETE FROM items WHERE id = @o", ("@o", other));

            // Size counts two bytes per UTF-16 character, so "hello" gives 10. Sub is reclassified
            // from the new text.
            Exec("UPDATE items SET text = @t, html = NULL, rtf = NULL, size = @s, sub = @sub, hash = @h WHERE id = @id",
                ("@t", text), ("@s", text.Length * 2L), ("@sub", Classify.Of(text)), ("@h", hash), ("@id", id));
        });
    }

    // --- deleting ---

    private List<string> ImagesOf(string where, params (string, object?)[] args)
    {
        var paths = new List<string>();
        lock (_gate)
        {
            using var c = Cmd("SELECT image FROM items WHERE image <> '' AND (" + where + ")", args);
            using var r = c.ExecuteReader();
            while (r.Read()) paths.Add(r.GetString(0));
        }
        return paths;
    }

    /// <summary>
    /// The image paths are read inside the same transaction as the DELETE, so they match exactly
    /// the rows removed. The files are deleted only after Batch commits, so a rollback leaves both
    /// the rows and their files.
    /// </summary>
    private int DeleteWhere(string where, params (string, object?)[] args)
    {
        var n = 0;
        var images = new List<string>();

        Batch(() =>
        {
            images = ImagesOf(where, args);
            n = Exec("DELETE FROM items WHERE " + where, args);
        });

        foreach (var p in images) Media.Delete(p);
        return n;
    }

    /// <summary>
    /// Ids are inlined rather than bound, so this call passes no parameters.
    /// </summary>
    public int Delete(IEnumerable<long> ids) => DeleteWhere($"id IN ({In(ids)})");

    /// <summary>Delete items copied within the range, optionally sparing pinned
    /// and grouped ones.</summary>
    public int DeleteRange(long fromMs, long toMs, bool everything)
        => DeleteWhere("ts >= @f AND ts < @t" + (everything ? "" : " AND pinned = 0 AND group_id = 0"),
            ("@f", fromMs), ("@t", toMs));

    /// <summary>How many pinned or grouped items fall in range — those survive a
    /// deletion, so the UI has to say so.</summary>
    public long CountKept(long fromMs, long toMs)
        => Scalar("SELECT count(*) FROM items WHERE ts >= @f AND ts < @t AND (pinned = 1 OR group_id <> 0)", ("@f", fromMs), ("@t", toMs));

    /// <summary>Set an item's date. Its position is fixed by the stored ts, so
    /// the copy time has to move too; created keeps the earliest value seen.</summary>
    public void SetWhen(long id, long ts)
        => Exec("UPDATE items SET ts = @ts, created = min(created, @ts) WHERE id = @id", ("@ts", ts), ("@id", id));

    /// <summary>
    /// Only pinned or grouped items survive.
    /// </summary>
    public int ClearHistory() => DeleteWhere("pinned = 0 AND group_id = 0");

    // --- retention ---

    public int Purge(Settings s)
    {
        var n = 0;

        // Cuts back KeepDays of 86,400,000 ms each from now. For example, 30 days moves the cutoff
        // 2,592,000,000 ms into the past. Pinned and grouped items are exempt.
        if (s.KeepDays > 0)
            n += DeleteWhere("pinned = 0 AND group_id = 0 AND ts < @cut", ("@cut", Fmt.NowMs - s.KeepDays * 86_400_000L));

        // In SQLite, LIMIT -1 means no limit, so the subquery skips the newest KeepItems
        // unprotected rows and selects all older ones. For example, with KeepItems 100 and 130
        // such rows, the 30 oldest go.
        if (s.KeepItems > 0)
            n += DeleteWhere("""
                id IN (SELECT id FROM items WHERE pinned = 0 AND group_id = 0 ORDER BY ts DESC, id DESC LIMIT -1 OFFSET @keep)
                """, ("@keep", s.KeepItems));

        return n;
    }

    /// <summary>Forget everything: every item, every source app and group, every
    /// image file. Saved state survives. The file is compacted at the end so the
    /// freed space really leaves the disk.</summary>
    public void DeleteEverything()
    {
        lock (_gate)
        {
            // Clearing sqlite_sequence resets AUTOINCREMENT, so new ids start again from 1.
            Exec("DELETE FROM items; DELETE FROM apps; DELETE FROM groups; DELETE FROM sqlite_sequence;");
            // The first checkpoint moves the deletes out of the WAL into the main file so VACUUM
            // can compact it. The second truncates the WAL that VACUUM itself wrote.
            Exec("PRAGMA wal_checkpoint(TRUNCATE);");
            Exec("VACUUM;");
            Exec("PRAGMA wal_checkpoint(TRUNCATE);");
        }

        // Runs after the lock is released. It touches files on disk, not the database.
        Media.DeleteAll();
    }

    /// <summary>Page count and free pages: ClearHistory leaves rows deleted, and
    /// the freed pages only become file-size savings after a VACUUM.</summary>
    public (long Pages, long Free) Pages()
        => (Scalar("PRAGMA page_count"), Scalar("PRAGMA freelist_count"));

    /// <summary>
    /// Each count is a separate statement, so the four numbers are not read as one snapshot.
    /// </summary>
    public (long Total, long Pinned, long Grouped, long Apps) Totals()
        => (Scalar("SELECT count(*) FROM items"), Scalar("SELECT count(*) FROM items WHERE pinned = 1"),
            Scalar("SELECT count(*) FROM items WHERE group_id <> 0"), Scalar("SELECT count(*) FROM apps"));

    // --- groups ---

    public List<Group> Groups()
    {
        var list = new List<Group>();
        lock (_gate)
        {
            // The item count for each group comes from a correlated subquery. Groups are ordered
            // by pos, then by name ignoring case.
            using var c = Cmd("SELECT g.id, g.name, (SELECT count(*) FROM items i WHERE i.group_id = g.id) FROM groups g ORDER BY g.pos, g.name COLLATE NOCASE, g.id");
            using var r = c.ExecuteReader();
            while (r.Read()) list.Add(new Group { Id = r.GetInt64(0), Name = r.GetString(1), Count = r.GetInt32(2) });
        }
        return list;
    }

    public long AddGroup(string name)
    {
        lock (_gate)
        {
            // Names are matched after trimming and ignoring case, so "Work " and "work" resolve to
            // the same group id.
            var existing = Scalar("SELECT id FROM groups WHERE name = @n COLLATE NOCASE", ("@n", name.Trim()));
            if (existing != 0) return existing;

            // A new group goes after all others. The first one gets pos 1.
            using var c = Cmd("INSERT INTO groups (name, pos) VALUES (@n, (SELECT coalesce(max(pos), 0) + 1 FROM groups)); SELECT last_insert_rowid();", ("@n", name.Trim()));
            return c.ExecuteScalar() is long v ? v : 0;
        }
    }

    public void RenameGroup(long id, string name)
        => Exec("UPDATE groups SET name = @n WHERE id = @id", ("@n", name.Trim()), ("@id", id));

    /// <summary>Remove a group; its items either go with it or fall back to the history.</summary>
    public void DeleteGroup(long id, bool withItems)
    {
        // When the items are kept, they become ungrouped and their ts is set to now, so they
        // reappear at the top of the history rather than at their old dates.
        if (withItems) DeleteWhere("group_id = @g", ("@g", id));
        else Exec("UPDATE items SET group_id = 0, ts = @now WHERE group_id = @g", ("@g", id), ("@now", Fmt.NowMs));
        Exec("DELETE FROM groups WHERE id = @g", ("@g", id));
    }
}
