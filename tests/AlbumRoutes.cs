/*
 * Tests each album route end to end through the HTTP client of the shared Started fixture. All
 * tests in the "started" collection run against one program and one album folder, so each test
 * writes and checks its own card ids. Album fetches and parses GET /album. Exported posts an
 * export with the given query and returns the "file" path from the JSON reply. The tests then read
 * those files straight from disk, because they share a file system with the program.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Sammelkartenheft.Tests;

/// One test a job of the album, through the started program's routes.
[Collection("started")]
public sealed class AlbumRoutes(Started started)
{
    readonly HttpClient _http = started.Client;

    /// <summary>
    /// Goes through started.Send, which takes an optional text body.
    /// </summary>
    Task<HttpResponseMessage> Send(HttpMethod method, string url, string? body = null) => started.Send(method, url, body);

    async Task<JsonElement> Album() => JsonDocument.Parse(await _http.GetStringAsync("/album")).RootElement;

    /// <summary>
    /// The export reply is JSON whose "file" property is the full path of the archive it wrote.
    /// </summary>
    async Task<string> Exported(string query) =>
        JsonDocument.Parse(await (await Send(HttpMethod.Post, "/album/export?" + query)).Content.ReadAsStringAsync())
            .RootElement.GetProperty("file").GetString()!;

    [Fact]
    public void AutoBackupRunsAtTheStartInTheAlbumUnderHome()
    {
        // The album folder must lie under the fixture's Home folder.
        Assert.StartsWith(started.Home, started.Album);
        // Program runs the auto-backup before the first request, so a "Sicherung " file is already
        // in "Sicherungen".
        Assert.Contains(Directory.GetFiles(Path.Combine(started.Album, "Sicherungen")),
            f => Path.GetFileName(f).StartsWith("Sicherung "));
    }

    [Fact]
    public async Task LoadsTheAlbum()
    {
        var album = await Album();
        // No licence is entered in these tests, so the album reports itself as unlicensed.
        Assert.False(album.GetProperty("licensed").GetBoolean());
        Assert.Equal(JsonValueKind.Object, album.GetProperty("cards").ValueKind);
    }

    [Fact]
    public async Task SavesTheArrangementAndTheDesigns()
    {
        (await Send(HttpMethod.Put, "/album/state", "{\"pages\":[{\"slots\":[\"seed\"]}]}")).EnsureSuccessStatusCode();
        (await Send(HttpMethod.Put, "/album/designs", "{\"favorites\":[{\"id\":\"f\"}]}")).EnsureSuccessStatusCode();
        var album = await Album();
        Assert.Equal("seed", album.GetProperty("state").GetProperty("pages")[0].GetProperty("slots")[0].GetString());
        Assert.Equal("f", album.GetProperty("designs").GetProperty("favorites")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task SavesACardAndRefusesABadIdOrBadJson()
    {
        (await Send(HttpMethod.Put, "/album/cards/k1", "{\"name\":\"Drache\"}")).EnsureSuccessStatusCode();
        Assert.Equal("Drache", (await Album()).GetProperty("cards").GetProperty("k1").GetProperty("name").GetString());
        // A leading ".." is refused: the middleware turns the ArgumentException into a 400 whose
        // body is its message, "card id".
        var badId = await Send(HttpMethod.Put, "/album/cards/..k1", "{}");
        Assert.Equal(HttpStatusCode.BadRequest, badId.StatusCode);
        Assert.Equal("card id", await badId.Content.ReadAsStringAsync());
        // The truncated JSON fails to parse, and the resulting JsonException also becomes a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Put, "/album/cards/k2", "{\"name\":")).StatusCode);
    }

    [Fact]
    public async Task DeletesACardIntoTheDeletedFolder()
    {
        await Send(HttpMethod.Put, "/album/cards/gone", "{}");
        (await Send(HttpMethod.Delete, "/album/cards/gone")).EnsureSuccessStatusCode();
        Assert.False((await Album()).GetProperty("cards").TryGetProperty("gone", out _));
        // Deleting moves the card file into "Gelöscht" under the same name instead of removing it.
        Assert.True(File.Exists(Path.Combine(started.Album, "Gelöscht", "gone.json")));
    }

    [Fact]
    public async Task ExportsAndOpensAShare()
    {
        await Send(HttpMethod.Put, "/album/state", "{\"pages\":[{\"slots\":[\"seed\"]}]}");
        var share = await Exported("title=Tausch");
        // The title begins the file name in "Geteilt", followed by a space.
        Assert.StartsWith(Path.Combine(started.Album, "Geteilt", "Tausch "), share);
        // The exported bytes are posted raw; the program does not get the path.
        var opened = await _http.PostAsync("/album/open", new ByteArrayContent(File.ReadAllBytes(share)));
        var album = JsonDocument.Parse(await opened.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("share", album.GetProperty("meta").GetProperty("kind").GetString());
        Assert.True(album.GetProperty("cards").TryGetProperty("seed", out _));
    }

    [Fact]
    public async Task RestoresABackupAndRefusesAShare()
    {
        await Send(HttpMethod.Put, "/album/cards/kept", "{}");
        var backup = await Exported("backup=true&title=Vorher");
        await Send(HttpMethod.Delete, "/album/cards/kept");
        var restored = await _http.PostAsync("/album/restore", new ByteArrayContent(File.ReadAllBytes(backup)));
        // Restore answers with the path of a file it wrote, and that file must exist.
        Assert.True(File.Exists(await restored.Content.ReadAsStringAsync()));
        Assert.True((await Album()).GetProperty("cards").TryGetProperty("kept", out _));
        // An empty query exports with backup off, and restoring that export is refused with a 400.
        var share = await _http.PostAsync("/album/restore", new ByteArrayContent(File.ReadAllBytes(await Exported(""))));
        Assert.Equal(HttpStatusCode.BadRequest, share.StatusCode);
    }

    [Fact]
    public async Task SavesAPngPictureAndRefusesOthers()
    {
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0];
        var saved = await _http.PostAsync("/album/picture?name=Drache", new ByteArrayContent(png));
        // The reply body is the saved file's path, and its bytes must equal the upload.
        Assert.Equal(png, File.ReadAllBytes(await saved.Content.ReadAsStringAsync()));
        // A body that does not start with the accepted header is refused, even with no name given.
        var refused = await _http.PostAsync("/album/picture", new ByteArrayContent(Encoding.ASCII.GetBytes("GIF89a..")));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
