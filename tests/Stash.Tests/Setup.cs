using System.Runtime.CompilerServices;
using Stash.Core;
using Xunit;

// One database for every test, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stash.Tests;

static class Setup
{
    /// <summary>A fresh data folder, before anything reads Paths.</summary>
    [ModuleInitializer]
    internal static void DataFolder()
        => Environment.SetEnvironmentVariable("STASH_DATA", Directory.CreateTempSubdirectory("stash-tests-").FullName);

    /// <summary>The database as a new install finds it.</summary>
    public static Db Fresh()
    {
        var db = new Db();
        // Every test shares one data folder for the whole run, so leftovers from earlier tests are
        // wiped here.
        db.DeleteEverything();
        // The saved settings are cleared too, since a new install has none.
        db.SetState<Settings?>("settings", null);
        return db;
    }

    /// <summary>A copied text, as Capture builds it.</summary>
    public static NewItem Text(string text, string title = "", string? html = null, string? rtf = null) => new()
    {
        Kind = Kind.Text, Sub = Classify.Of(text), Text = text, Html = html, Rtf = rtf, Title = title,
        Hash = Hashing.OfText(text), Size = text.Length * 2L,
    };

    public static long Add(this Db db, string text, string title = "") => db.Add(Text(text, title)).Id;

    /// <summary>
    /// Ids keep the order List returns, so tests can assert ordering.
    /// </summary>
    public static List<long> Ids(this Db db, Filter f) => db.List(f).Select(i => i.Id).ToList();
}
