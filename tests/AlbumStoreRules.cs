/*
 * Tests AlbumStore directly in a new temporary folder, which Dispose deletes again. xUnit builds a
 * new instance for each test, so every test starts with an empty album. DesignsFile is pointed
 * into the same folder so the designs written here stay out of the default location. AddEntry
 * appends entries to an archive after export, which lets a test plant names that Open and Restore
 * must skip.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Sammelkartenheft.Tests;

/// The rules that the album jobs rest on, on AlbumStore itself.
public sealed class AlbumStoreRules : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    readonly AlbumStore _store;

    public AlbumStoreRules() =>
        _store = new AlbumStore(Path.Combine(_dir, "album")) { DesignsFile = Path.Combine(_dir, "designs.json") };

    public void Dispose() => Directory.Delete(_dir, true);

    string InAlbum(params string[] parts) => Path.Combine([_store.Folder, .. parts]);

    static JsonObject Parse(string json) => JsonNode.Parse(json)!.AsObject();

    static void AddEntry(string archive, string name, string text)
    {
        // Update mode appends to the existing archive. The writer is declared after the zip, so it
        // is disposed first and its text is flushed before the archive is written back.
        using var zip = ZipFile.Open(archive, ZipArchiveMode.Update);
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    [Fact]
    public void InvalidIdsAndJsonAreRefusedAndSkippedOnLoad()
    {
        // Ids containing ".." or starting with "." are refused for both writing and deleting.
        Assert.Throws<ArgumentException>(() => _store.WriteCard("../up", "{}"));
        Assert.Throws<ArgumentException>(() => _store.DeleteCard(".hidden"));
        // Card text is parsed before it is stored, so broken JSON throws and no file is written.
        Assert.ThrowsAny<JsonException>(() => _store.WriteCard("broken", "{\"a\":"));
        _store.WriteCard("good", "{}");
        // Files placed by hand with broken JSON or a refused id are left out by Load instead of
        // making it fail.
        File.WriteAllText(InAlbum("Karten", "bad.json"), "{\"a\":");
        File.WriteAllText(InAlbum("Karten", ".hidden.json"), "{}");
        Assert.Equal(["good"], Parse(_store.Load(false))["cards"]!.AsObject().Select(c => c.Key));
    }

    [Fact]
    public void ASecondDeleteKeepsTheEarlierCopy()
    {
        _store.WriteCard("c", "{\"n\":1}");
        _store.DeleteCard("c");
        _store.WriteCard("c", "{\"n\":2}");
        _store.DeleteCard("c");
        // A delete with no card left does nothing and does not throw.
        _store.DeleteCard("c"); // nothing left to delete
        var deleted = Directory.GetFiles(InAlbum("Gelöscht")).Select(File.ReadAllText).Order().ToList();
        // Both copies remain, so the second delete did not overwrite the first one in "Gelöscht".
        Assert.Equal(["{\"n\":1}", "{\"n\":2}"], deleted);
    }

    [Fact]
    public void AShareHoldsOnlyPlacedCardsAndHistoryOnlyWhenAsked()
    {
        _store.WriteState("{\"pages\":[{\"slots\":[\"placed\",null]}],\"zoom\":2}");
        _store.WriteCard("placed", "{\"hist\":[1]}");
        _store.WriteCard("loose", "{}");
        _store.WriteDesigns("{\"favorites\":[]}");
        // A share (backup false, history false) holds only the cards named in page slots. It drops
        // "hist", state keys other than the pages such as zoom, and the designs.
        var share = Parse(AlbumStore.Open(_store.Export(false, false, null).File));
        Assert.Equal(["placed"], share["cards"]!.AsObject().Select(c => c.Key));
        Assert.Null(share["cards"]!["placed"]!["hist"]);
        Assert.Null(share["state"]!["zoom"]);
        Assert.Null(share["designs"]);
        Assert.NotNull(Parse(AlbumStore.Open(_store.Export(false, true, null).File))["cards"]!["placed"]!["hist"]);
        // A backup keeps every card, their history and the designs even with history set to false.
        var backup = Parse(AlbumStore.Open(_store.Export(true, false, null).File));
        Assert.Equal(2, backup["cards"]!.AsObject().Count);
        Assert.NotNull(backup["cards"]!["placed"]!["hist"]);
        Assert.NotNull(backup["designs"]);
    }

    [Fact]
    public void PicturesArePackedOnceAndComeBackOnOpen()
    {
        const string picture = "data:image/png;base64,iVBORw0KGgo=";
        _store.WriteCard("a", $"{{\"front\":\"{picture}\",\"layers\":[\"{picture}\"]}}");
        _store.WriteCard("b", $"{{\"front\":\"{picture}\"}}");
        var written = _store.Export(true, true, null);
        // The same picture used three times across two cards is stored once, so the count is 1 and
        // there is one "img/" entry.
        Assert.Equal(1, written.Pictures);
        using (var zip = ZipFile.OpenRead(written.File))
            Assert.Single(zip.Entries, e => e.FullName.StartsWith("img/"));
        // The newline at the end of this name keeps it from being taken as a picture, and Open
        // must skip it without failing.
        AddEntry(written.File, "img/" + new string('0', 32) + ".png\n", "x"); // not a picture entry
        var cards = Parse(AlbumStore.Open(written.File))["cards"]!;
        // Open puts the data URL back in every place that referred to the packed picture.
        Assert.Equal(picture, cards["a"]!["layers"]![0]!.GetValue<string>());
        Assert.Equal(picture, cards["b"]!["front"]!.GetValue<string>());
    }

    [Fact]
    public void APlainJsonAlbumOpensAndANonAlbumDoesNot()
    {
        var plain = Path.Combine(_dir, "alt.lalbum");
        // A plain JSON file with this format value opens as an album, and its title comes from the
        // file name without the extension, "alt".
        File.WriteAllText(plain, "{\"format\":\"syralin-album\",\"pages\":[],\"cards\":{\"x\":{}}}");
        var album = Parse(AlbumStore.Open(plain));
        Assert.Equal("alt", album["meta"]!["title"]!.GetValue<string>());
        Assert.NotNull(album["cards"]!["x"]);
        // Another format, an empty file and text starting with "PK" that is not a zip all fail
        // with the same message.
        foreach (var content in new[] { "{\"format\":\"other\"}", "", "PK no zip" })
        {
            File.WriteAllText(plain, content);
            Assert.Equal("no album", Assert.Throws<InvalidDataException>(() => AlbumStore.Open(plain)).Message);
        }
        File.Delete(plain);
        // A zip whose "heft.json" entry is empty is refused as well.
        using (var zip = ZipFile.Open(plain, ZipArchiveMode.Create)) zip.CreateEntry("heft.json");
        Assert.Throws<InvalidDataException>(() => AlbumStore.Open(plain));
    }

    [Fact]
    public void RestoreRefusesAShareMovesTheCardsAwayAndMergesDesigns()
    {
        _store.WriteCard("old", "{}");
        _store.WriteDesigns("{\"favorites\":[{\"id\":\"1\"},{\"id\":\"2\"}],\"starred\":{\"gold\":[\"a\"]}}");
        var backup = _store.Export(true, true, null).File;
        // A card entry whose name has a newline must be skipped when the backup is restored.
        AddEntry(backup, "cards/nl\n.json", "{}"); // not a card id
        // A share is refused by Restore with the message "not a backup".
        Assert.Equal("not a backup", Assert.Throws<InvalidDataException>(() => _store.Restore(_store.Export(false, false, null).File)).Message);
        _store.DeleteCard("old");
        _store.WriteCard("new", "{}");
        _store.WriteDesigns("{\"favorites\":[{\"id\":\"2\"},{\"id\":\"3\"}],\"starred\":{\"gold\":[\"b\"]}}");
        // Restore returns the path of a file it wrote before replacing the cards, and that file
        // must exist.
        var before = _store.Restore(backup);
        Assert.True(File.Exists(before));
        // Afterwards the cards are exactly those in the backup. "new" was moved into a subfolder
        // of "Gelöscht", not lost.
        Assert.Equal(["old"], Parse(_store.Load(false))["cards"]!.AsObject().Select(c => c.Key));
        Assert.Single(Directory.GetDirectories(InAlbum("Gelöscht")), d => File.Exists(Path.Combine(d, "new.json")));
        var designs = Parse(File.ReadAllText(_store.DesignsFile));
        // Designs are merged, not replaced: current favorites 2 and 3 keep their place, the
        // backup's 1 is appended, and the duplicate 2 appears once.
        Assert.Equal(["2", "3", "1"], designs["favorites"]!.AsArray().Select(f => f!["id"]!.GetValue<string>()));
        // The starred lists merge the same way: current "b" first, then "a" from the backup.
        Assert.Equal(["b", "a"], designs["starred"]!["gold"]!.AsArray().Select(s => s!.GetValue<string>()));
    }

    [Fact]
    public void AutoBackupSkipsWithoutCardsOrWhileRecentAndKeepsTheNewest()
    {
        // With no cards there is nothing to back up, so the result is null.
        Assert.Null(_store.AutoBackup(TimeSpan.FromDays(1)));
        _store.WriteCard("c", "{}");
        Assert.NotNull(_store.AutoBackup(TimeSpan.FromDays(1)));
        // A backup made less than a day ago makes the next call skip.
        Assert.Null(_store.AutoBackup(TimeSpan.FromDays(1)));
        for (var age = 2; age <= 4; age++)
            File.SetLastWriteTimeUtc(_store.Export(true, true, $"alt {age}").File, DateTime.UtcNow.AddDays(-age));
        // Ageing the automatic backup to 1.5 days makes the next call due.
        File.SetLastWriteTimeUtc(Directory.GetFiles(_store.BackupFolder, "Sicherung*")[0], DateTime.UtcNow.AddDays(-1.5));
        // Five files now exist (new, 1.5, 2, 3 and 4 days old). With keep 3, the newest three by
        // last write time remain, whatever their names, so "alt 3" and "alt 4" are removed.
        var newest = _store.AutoBackup(TimeSpan.FromDays(1), keep: 3);
        var left = Directory.GetFiles(_store.BackupFolder).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(3, left.Count);
        Assert.Contains(Path.GetFileName(newest), left);
        Assert.Contains(left, f => f!.StartsWith("alt 2"));
        Assert.DoesNotContain(left, f => f!.StartsWith("alt 3") || f.StartsWith("alt 4"));
    }
}
