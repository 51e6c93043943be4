using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sammelkartenheft;

/// Keeps the album in a folder on disk: 'heft.json' holds the arrangement,
/// 'Karten/' one file per card, and deleted cards are moved to 'Gelöscht/'.
/// Albums can be exported as share or backup archives, opened and restored.
public sealed partial class AlbumStore
{
    /// <summary>
    /// The album folder is taken as given; folders are created only when a write or export needs
    /// them.
    /// </summary>
    public AlbumStore(string folder)
    {
        Folder = folder;
        // The designs file sits beside the album folder in Syralin, not inside it. Callers may
        // replace it through init.
        DesignsFile = Path.Combine(Syralin, "card-designs.json");
    }

    private string SharedFolder => Path.Combine(Folder, "Geteilt");
    /// <summary>
    /// Default target of backups; AutoBackup also reads and prunes the archives found here.
    /// </summary>
    public string BackupFolder => Path.Combine(Folder, "Sicherungen");
    /// <summary>
    /// Lies in the system temp folder, outside the album folder.
    /// </summary>
    private string OpenedFolder => Path.Combine(Path.GetTempPath(), "SyralinSammelkartenheft");

    /// <summary>
    /// Prefix of the string that replaces an embedded picture inside a packed card; the rest is the
    /// entry name below 'img/', that is 32 hex digits plus an extension.
    /// </summary>
    private const string ImgPrefix = "lalbum:img/";

    /// Upper bound for the uncompressed content read from one archive.
    private const long MaxUnpacked = 2147483648L;

    // Create: where the documents folder does not exist yet, the path is still that folder's,
    // not an empty one that would put the album under the working directory.
    public static string Syralin => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "Syralin");
    public static string DefaultFolder => Path.Combine(Syralin, "Sammelkartenheft");

    public const string Extension = ".lalbum";

    public string Folder { get; }
    private string CardsFolder => Path.Combine(Folder, "Karten");
    private string DeletedFolder => Path.Combine(Folder, "Gelöscht");
    private string StateFile => Path.Combine(Folder, "heft.json");

    /// <summary>
    /// Serialises the reads and writes of album files made through this instance; Open,
    /// MergeDesigns and the archive helpers are static and take no lock.
    /// </summary>
    private readonly Lock _lock = new();
    public string DesignsFile { get; init; }

    /// <summary>
    /// Ids become file names, so the pattern allows 1 to 100 letters, digits, '_', '-' and '.',
    /// with no dot first and no slash; '..' and 'a/b' fail, 'card-7.v2' passes.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_\-][A-Za-z0-9_.\-]{0,99}\z")]
    private static partial Regex IdPattern();
    public static bool ValidId(string id) => IdPattern().IsMatch(id);

    /// <summary>
    /// Matches exactly the entry names Picture writes: 32 lowercase hex digits and one of the five
    /// known extensions, directly under 'img/'.
    /// </summary>
    [GeneratedRegex(@"^img/[0-9a-f]{32}\.(webp|png|jpg|gif|svg)\z")]
    private static partial Regex ImgEntry();

    /// <summary>
    /// Maps archive extensions to MIME types; Picture looks it up in reverse, so 'image/jpeg' packs
    /// as 'jpg', and any other type stays embedded.
    /// </summary>
    private static readonly Dictionary<string, string> MimeOfExt = new()
    {
        ["webp"] = "image/webp", ["png"] = "image/png", ["jpg"] = "image/jpeg",
        ["gif"] = "image/gif", ["svg"] = "image/svg+xml",
    };

    /// The whole album as one JSON object for the front end.
    public string Load(bool licensed)
    {
        // Holding the lock for the whole build gives state, designs and cards from one moment with
        // respect to writes through this instance.
        using var _ = _lock.EnterScope();
        // The JSON is assembled from the stored text, which ReadJson has already checked, so
        // nothing is re-serialised.
        var o = new StringBuilder("{\"licensed\":").Append(licensed ? "true" : "false");
        // A missing or unreadable state file becomes JSON null instead of failing the whole load.
        o.Append(",\"state\":").Append(ReadJson(StateFile) ?? "null");
        o.Append(",\"designs\":").Append(ReadJson(DesignsFile) ?? "null");
        o.Append(",\"cards\":{");
        var first = true;
        if (Directory.Exists(CardsFolder))
            foreach (var path in Directory.EnumerateFiles(CardsFolder, "*.json").Order(StringComparer.Ordinal))
            {
                var id = Path.GetFileNameWithoutExtension(path);
                // Files whose names are not valid ids, or whose content is not valid JSON, are
                // skipped silently.
                if (!ValidId(id))
                    continue;
                var json = ReadJson(path);
                if (json is null)
                    continue;
                if (!first) o.Append(',');
                // Serialize quotes and escapes the id so it forms a proper JSON key.
                o.Append(JsonSerializer.Serialize(id)).Append(':').Append(json);
                first = false;
            }
        o.Append("}}");
        return o.ToString();
    }

    /// <summary>
    /// All three writers go through Write, so each payload must parse as JSON or an exception is
    /// thrown before any file is touched.
    /// </summary>
    public void WriteState(string json) => Write(StateFile, json);
    public void WriteDesigns(string json) => Write(DesignsFile, json);
    public void WriteCard(string id, string json)
    {
        // The id check keeps the path inside 'Karten/'; an id such as '../heft' is rejected.
        if (!ValidId(id))
            throw new ArgumentException("card id");
        Write(Path.Combine(CardsFolder, id + ".json"), json);
    }

    public void DeleteCard(string id)
    {
        if (!ValidId(id))
            throw new ArgumentException("card id");
        using var _ = _lock.EnterScope();
        var source = Path.Combine(CardsFolder, id + ".json");
        if (!File.Exists(source))
            return;
        // Cards are moved, not erased, so they can still be recovered from 'Gelöscht/'.
        Directory.CreateDirectory(DeletedFolder);
        var target = Path.Combine(DeletedFolder, id + ".json");
        // An earlier deleted copy of the same id keeps its name; the newer one gets '-' plus the
        // local date and time to the second appended.
        if (File.Exists(target))
            target = Path.Combine(DeletedFolder, $"{id}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.Move(source, target);
    }

    private void Write(string file, string json)
    {
        // Parsing before the lock rejects invalid JSON with a JsonException and leaves the old
        // file untouched.
        using (JsonDocument.Parse(json)) { } // Must be valid json
        using var _ = _lock.EnterScope();
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // UTF-8 without a byte order mark; the text goes to a '.tmp' sibling first, and the target
        // is replaced only once the whole text is on disk.
        File.WriteAllText(file + ".tmp", json, new UTF8Encoding(false));
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>
    /// Returns the text exactly as stored, or null when the file is missing, unreadable or not
    /// valid JSON; other exceptions still propagate.
    /// </summary>
    private static string? ReadJson(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            var text = File.ReadAllText(file, Encoding.UTF8);
            using (JsonDocument.Parse(text)) { }
            return text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// Packs the album into an archive. A share holds only the cards placed on pages,
    /// without their history unless asked for; a backup holds everything.
    public Written Export(bool backup, bool history, string? title, string? file = null, string? app = null)
    {
        using var _ = _lock.EnterScope();
        // A missing or non-object state counts as an album with no pages, so a share then contains
        // no cards.
        var state = JsonNode.Parse(ReadJson(StateFile) ?? "{}") as JsonObject ?? new();
        var pages = state["pages"] as JsonArray ?? new();
        // Collects every card id referenced by any page slot; null slots drop out and duplicates
        // collapse in the set.
        var placed = new HashSet<string>(pages.OfType<JsonObject>()
            .SelectMany(p => { var s = p["slots"] as JsonArray ?? new(); return s.Select(x => x?.GetValue<string>()); })
            .OfType<string>(),
            StringComparer.Ordinal);
        var loaded = new List<(string Id, JsonNode Card)>();
        if (Directory.Exists(CardsFolder))
            foreach (var path in Directory.EnumerateFiles(CardsFolder, "*.json").Order(StringComparer.Ordinal))
            {
                var id = Path.GetFileNameWithoutExtension(path);
                if (!ValidId(id))
                    continue;
                // A share takes only cards placed on some page; a backup takes every card file
                // with a valid id.
                if (!backup && !placed.Contains(id))
                    continue;
                var text = ReadJson(path);
                if (text is null) continue;
                if (JsonNode.Parse(text) is not { } node) continue;
                // Removing 'hist' changes only the parsed copy, never the card on disk.
                if (!backup && !history && node is JsonObject o)
                    o.Remove("hist");
                loaded.Add((id, node));
            }

        // Blank titles fall back to a default name; the backup stamp includes the time, so several
        // backups on one day get distinct names before Unique has to number them.
        title = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        var made = DateTime.Now;
        var stamp = made.ToString(backup ? "yyyy-MM-dd HH-mm" : "yyyy-MM-dd");
        // An explicit file path is used as given and overwritten; a generated one goes through
        // SafeName and Unique.
        file ??= Unique(Path.Combine(backup ? BackupFolder : SharedFolder,
            SafeName(title ?? (backup ? "Sicherung" : "Sammelkartenheft")) + " " + stamp + Extension));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // Shared by all cards, so identical pictures are stored once; its count is reported as
        // Pictures.
        var pictureWritten = new HashSet<string>(StringComparer.Ordinal);
        // The archive is built in '.tmp' and renamed only after it is disposed and complete.
        using (var output = File.Create(file + ".tmp"))
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
        {
            // album.json is the marker Open checks; 'cards' and 'pages' are counts, and 'history'
            // is always true for backups.
            var meta = new JsonObject
            {
                ["format"] = "syralin-album",
                ["version"] = 2,
                ["kind"] = backup ? "backup" : "share",
                ["title"] = title,
                ["made"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["app"] = app,
                ["cards"] = loaded.Count,
                ["pages"] = pages.Count,
                ["history"] = backup || history,
            };
            Put(zip, "album.json", meta.ToJsonString());
            // A share's heft.json carries only the pages, not the rest of the state.
            Put(zip, "heft.json", backup ? state.ToJsonString() : new JsonObject { ["pages"] = pages.DeepClone() }.ToJsonString());
            if (backup)
            {
                var designs = ReadJson(DesignsFile);
                if (designs is not null)
                    Put(zip, "designs.json", designs);
            }
            foreach (var (entryId, card) in loaded)
            {
                // Pack must run before the card is serialised, since it rewrites the card's
                // pictures into references in place.
                Pack(card, zip, pictureWritten);
                Put(zip, "cards/" + entryId + ".json", card.ToJsonString());
            }
        }
        File.Move(file + ".tmp", file, overwrite: true);
        return new(file, new FileInfo(file).Length, loaded.Count, pictureWritten.Count);
    }

    /// Reads an album archive (or an older album written as plain json) into one JSON
    /// object with meta, state, cards and, if present, designs.
    public static string Open(string file)
    {
        using var stream = File.OpenRead(file);
        // The first byte decides the format: '{' means a plain JSON album, anything else is tried
        // as a zip archive.
        if (stream.ReadByte() == '{')
        {
            // An album written as plain json
            stream.Position = 0;
            // A plain JSON album must carry format 'syralin-album'; it is reshaped into the
            // archive's meta/state/cards layout, with version 1, kind 'share' and the file name as
            // title.
            if (JsonNode.Parse(stream) is not JsonObject legacy
                || legacy["format"]?.GetValue<string>() != "syralin-album")
                throw new InvalidDataException("no album");
            var legacyMeta = new JsonObject
            {
                ["format"] = "syralin-album",
                ["version"] = 1,
                ["kind"] = "share",
                ["title"] = Path.GetFileNameWithoutExtension(file),
            };
            return new JsonObject
            {
                ["meta"] = legacyMeta,
                ["state"] = new JsonObject { ["pages"] = legacy["pages"]?.DeepClone() },
                ["cards"] = legacy["cards"]?.DeepClone() ?? new JsonObject(),
            }.ToJsonString();
        }
        stream.Position = 0;
        ZipArchive zip;
        // A stream that is not a zip ends in the same 'no album' error as a missing marker.
        try { zip = new ZipArchive(stream, ZipArchiveMode.Read); }
        catch (InvalidDataException) { throw new InvalidDataException("no album"); }
        using (zip)
        {
            // One budget covers all reads from this archive; each entry's stated uncompressed
            // length is subtracted before reading, and going below zero aborts with 'too big'.
            var budget = MaxUnpacked;
            var meta = Read(zip, "album.json", ref budget) is { } m ? JsonNode.Parse(m) as JsonObject : null;
            if (meta?["format"]?.GetValue<string>() != "syralin-album")
                throw new InvalidDataException("no album");

            // Pictures are read first so that each card's references can be resolved as it is
            // parsed; keys are the names after 'img/'.
            var pictures = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in zip.Entries.Where(e => ImgEntry().IsMatch(e.FullName)))
            {
                if ((budget -= entry.Length) < 0)
                    throw new InvalidDataException("too big");
                using var data = entry.Open();
                using var buffer = new MemoryStream();
                data.CopyTo(buffer);
                // The regex limits the extension to MimeOfExt keys, so the lookup cannot miss; the
                // picture becomes the same kind of data URI that Picture took apart.
                var ext = entry.FullName[(entry.FullName.LastIndexOf('.') + 1)..];
                pictures[entry.FullName["img/".Length..]] =
                    "data:" + MimeOfExt[ext] + ";base64," + Convert.ToBase64String(buffer.GetBuffer(), 0, (int)buffer.Length);
            }

            var cards = new JsonObject();
            foreach (var entry in zip.Entries)
            {
                if (!entry.FullName.StartsWith("cards/", StringComparison.Ordinal)
                    || !entry.FullName.EndsWith(".json", StringComparison.Ordinal))
                    continue;
                // The id sits between 'cards/' and '.json'; a deeper path such as 'cards/a/b.json'
                // gives an id with '/' and is skipped by ValidId.
                var id = entry.FullName[("cards/".Length.. ^ ".json".Length)];
                if (!ValidId(id))
                    continue;
                var text = Read(zip, entry.FullName, ref budget);
                if (text is null) continue;
                if (JsonNode.Parse(text) is not JsonObject card)
                    continue;
                Unpack(card, pictures);
                cards[id] = card;
            }

            // A missing heft.json yields an empty state object; meta is returned as read, so its
            // kind tells Restore whether this is a backup.
            var album = new JsonObject
            {
                ["meta"] = meta,
                ["state"] = Read(zip, "heft.json", ref budget) is { } st ? JsonNode.Parse(st) : new JsonObject(),
                ["cards"] = cards,
            };
            // Export writes designs.json only for backups.
            if (Read(zip, "designs.json", ref budget) is { } designs)
                album["designs"] = JsonNode.Parse(designs);
            return album.ToJsonString();
        }
    }

    /// Restores a backup. The current album is first saved as a backup and its cards
    /// are moved to 'Gelöscht/'; the designs are merged. Returns the file of that backup.
    public string Restore(string file, string? app = null)
    {
        // Going through Open means a restore accepts what Open accepts, but a plain JSON album is
        // then rejected because Open marks it as a share.
        using var album = JsonDocument.Parse(Open(file));
        var root = album.RootElement;
        if (root.GetProperty("meta").GetProperty("kind").GetString() != "backup")
            throw new InvalidDataException("not a backup");
        using var _ = _lock.EnterScope();
        // The current album is exported as a backup before anything changes, so the restore can
        // itself be undone; its path is the return value.
        var previous = Export(backup: true, history: true, title: "Vor der Wiederherstellung", app: app).File;

        // The whole card folder is moved aside in one step under a time-stamped name, so no
        // current card remains beside the restored ones.
        if (Directory.Exists(CardsFolder))
        {
            var dir = Path.Combine(DeletedFolder, $"Vor der Wiederherstellung {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
            Directory.CreateDirectory(DeletedFolder);
            Directory.Move(CardsFolder, dir);
        }

        foreach (var card in root.GetProperty("cards").EnumerateObject())
        {
            if (!ValidId(card.Name)) continue;
            Write(Path.Combine(CardsFolder, card.Name + ".json"), card.Value.GetRawText());
        }
        // The state is replaced outright, while designs are merged with the local ones.
        Write(StateFile, root.GetProperty("state").GetRawText());
        if (root.TryGetProperty("designs", out var designs))
            Write(DesignsFile, MergeDesigns(ReadJson(DesignsFile), designs.GetRawText()));
        return previous;
    }

    /// Writes a backup when there are cards and the newest backup is older than
    /// 'every', and keeps only the newest 'keep' backups.
    public string? AutoBackup(TimeSpan every, int keep = 5, string? app = null)
    {
        // An album without card files gets no backup.
        if (!Directory.Exists(CardsFolder) || !Directory.EnumerateFiles(CardsFolder, "*.json").Any())
            return null;
        // Sorted newest first by last write time, so existing[0] decides whether a new backup is
        // due.
        var existing = Directory.Exists(BackupFolder)
            ? new DirectoryInfo(BackupFolder).GetFiles("*" + Extension).OrderByDescending(f => f.LastWriteTimeUtc).ToList()
            : [];
        // With every set to one day, a newest backup 30 hours old leads to a new one; at 20 hours
        // the method returns null.
        if (existing.Count > 0 && DateTime.UtcNow - existing[0].LastWriteTimeUtc < every)
            return null;
        var file = Export(backup: true, history: true, title: "Sicherung", app: app).File;
        // The new backup is not in this list, so skipping keep - 1 old files leaves keep in total:
        // with keep = 5 and 7 old files, 3 are deleted. Failed deletions are ignored.
        foreach (var stale in existing.Skip(keep - 1))
        {
            try
            { stale.Delete(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { }
        }
        return file;
    }

    /// Saves a PNG picture of a card to 'Geteilt/'.
    public string SavePicture(string? name, Stream body)
    {
        using var buffer = new MemoryStream();
        body.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // Accepts 8 bytes up to the size limit whose first four bytes match the start of the PNG
        // signature.
        if (bytes.Length < 8 || bytes.Length > 60_000_000
            || bytes[0] != 0x89 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G')
            throw new InvalidDataException("no png");
        // Unique numbers a taken name: 'Karte.png', then 'Karte (2).png'.
        var target = Unique(Path.Combine(SharedFolder, SafeName(name ?? "Karte") + ".png"));
        Directory.CreateDirectory(SharedFolder);
        File.WriteAllBytes(target, bytes);
        return target;
    }

    /// Stores an album received as a stream in a temporary file and returns its path.
    public string KeepOpened(Stream body)
    {
        Directory.CreateDirectory(OpenedFolder);
        // A fresh GUID name keeps received albums from overwriting each other; the file is not
        // removed here.
        var target = Path.Combine(OpenedFolder, Guid.NewGuid().ToString("N") + Extension);
        using (var stream = File.Create(target))
            body.CopyTo(stream);
        return target;
    }

    /// Adds the favourites and starred entries of another designs file to ours,
    /// leaving out those already present.
    private static string MergeDesigns(string? mine, string theirs)
    {
        // When there is no designs file of our own, the merge starts from an empty object with
        // format and version; a non-object in theirs leaves ours unchanged.
        var ours = mine is null ? null : JsonNode.Parse(mine) as JsonObject;
        ours ??= new JsonObject
        {
            ["format"] = "syralin-card-designs",
            ["version"] = 1,
        };
        if (JsonNode.Parse(theirs) is not JsonObject other)
            return ours.ToJsonString();

        var favorites = ours["favorites"] as JsonArray ?? (JsonArray)(ours["favorites"] = new JsonArray())!;
        // Favourites are matched by the string of their 'id'; entries without one all share the
        // null key.
        var known = favorites.OfType<JsonObject>().Select(p => p["id"]?.ToString()).ToHashSet();
        foreach (var card in (other["favorites"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (known.Add(card["id"]?.ToString()))
                favorites.Add(card.DeepClone());

        var starred = ours["starred"] as JsonObject ?? (JsonObject)(ours["starred"] = new JsonObject())!;
        // Each tier in theirs is appended to our tier of the same name, created if missing,
        // skipping entries whose string form is already there: ours ['a'] and theirs ['a','b']
        // give ['a','b'].
        foreach (var (tier, listing) in other["starred"] as JsonObject ?? new JsonObject())
        {
            var ourTier = starred[tier] as JsonArray ?? (JsonArray)(starred[tier] = new JsonArray())!;
            var knownInTier = ourTier.Select(x => x?.ToString()).ToHashSet();
            foreach (var x in listing as JsonArray ?? new JsonArray())
                if (knownInTier.Add(x?.ToString())) ourTier.Add(x?.DeepClone());
        }

        return ours.ToJsonString();
    }

    /// Replaces embedded pictures in a card by references to entries in the archive.
    static void Pack(JsonNode node, ZipArchive zip, HashSet<string> pictures)
    {
        // Walks the card tree depth first; strings that are pictures are replaced in place, other
        // nodes are descended into.
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied to a list first because assigning obj[key] during enumeration
                // would change the object being enumerated.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    var child = obj[key];
                    if (child is null) continue;
                    if (Picture(child, zip, pictures) is { } rel)
                        obj[key] = rel;
                    else
                        Pack(child, zip, pictures);
                }
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    if (array[i] is { } child)
                    {
                        if (Picture(child, zip, pictures) is { } rel)
                            array[i] = rel;
                        else
                            Pack(child, zip, pictures);
                    }
                break;
        }
    }

    /// Writes an embedded picture once per content into the archive and returns its reference.
    private static string? Picture(JsonNode node, ZipArchive zip, HashSet<string> pictures)
    {
        // Only strings shaped 'data:image/<type>;base64,<data>' with a type from MimeOfExt and
        // decodable base64 qualify; anything else returns null and stays as it is.
        if (node is not JsonValue v || !v.TryGetValue<string>(out var value)
            || !value.StartsWith("data:image/", StringComparison.Ordinal))
            return null;
        var mimeEnd = value.IndexOf(";base64,", StringComparison.Ordinal);
        if (mimeEnd < 0) return null;
        var mime = value["data:".Length..mimeEnd];
        var ext = MimeOfExt.FirstOrDefault(p => p.Value == mime).Key;
        if (ext is null) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(value[(mimeEnd + ";base64,".Length)..]); }
        catch (FormatException) { return null; }
        // The name is the first 16 bytes of the SHA-256 of the decoded bytes as 32 lowercase hex
        // digits, so equal content gets one entry, and the name fits ImgEntry.
        var name = Convert.ToHexString(SHA256.HashData(bytes), 0, 16).ToLowerInvariant() + "." + ext;
        if (pictures.Add(name))
        {
            // SVG is text and gets compressed; the other formats are stored without compression.
            var entry = zip.CreateEntry("img/" + name, ext == "svg" ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
            // Every entry gets the same fixed time stamp, so archives of identical content do not
            // differ in their entry times.
            entry.LastWriteTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(bytes);
        }
        return ImgPrefix + name;
    }

    /// <summary>
    /// Inverse of Pack: every string starting with ImgPrefix becomes the matching data URI, and a
    /// reference with no such picture becomes JSON null.
    /// </summary>
    static void Unpack(JsonNode node, Dictionary<string, string> images)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    if (obj[key] is JsonValue { } v && v.TryGetValue<string>(out var rel) && rel.StartsWith(ImgPrefix, StringComparison.Ordinal))
                        obj[key] = images.GetValueOrDefault(rel[ImgPrefix.Length..]);
                    else if (obj[key] is { } child)
                        Unpack(child, images);
                }
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    if (array[i] is JsonValue v && v.TryGetValue<string>(out var rel) && rel.StartsWith(ImgPrefix, StringComparison.Ordinal))
                        array[i] = images.GetValueOrDefault(rel[ImgPrefix.Length..]);
                    else if (array[i] is { } child)
                        Unpack(child, images);
                break;
        }
    }

    private static void Put(ZipArchive zip, string name, string text)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var stream = entry.Open();
        stream.Write(Encoding.UTF8.GetBytes(text));
    }
    /// <summary>
    /// Returns null for a missing entry; otherwise it charges the entry's stated length to the
    /// budget before reading it as UTF-8.
    /// </summary>
    private static string? Read(ZipArchive zip, string name, ref long budget)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        if ((budget -= entry.Length) < 0)
            throw new InvalidDataException("too big");
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Invalid and control characters become spaces, the ends are trimmed with trailing dots and
    /// the result is cut to 60 characters: 'Mein: Heft.' becomes 'Mein  Heft'. An empty result
    /// falls back to 'Sammelkartenheft'.
    /// </summary>
    private static string SafeName(string s)
    {
        var bad = Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").ToHashSet();
        s = new string(s.Select(ch => bad.Contains(ch) || char.IsControl(ch) ? ' ' : ch).ToArray()).Trim().TrimEnd('.');
        if (s.Length > 60)
            s = s[..60].Trim();
        return s == "" ? "Sammelkartenheft" : s;
    }
    /// <summary>
    /// Returns the path unchanged if it is free, otherwise the first free ' (n)' variant counting
    /// from 2.
    /// </summary>
    private static string Unique(string file)
    {
        if (!File.Exists(file)) return file;
        var stem = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file));
        var ext = Path.GetExtension(file);
        for (var number = 2; ; number++)
            if (!File.Exists($"{stem} ({number}){ext}"))
                return $"{stem} ({number}){ext}";
    }
    /// <summary>
    /// Result of Export: the archive path, its size in bytes, the number of cards and the number of
    /// distinct pictures written.
    /// </summary>
    public sealed record Written(string File, long Bytes, int Cards, int Pictures);
}
