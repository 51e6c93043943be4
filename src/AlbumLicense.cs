/*
 * Decides whether the application counts as licensed, using a signed key and a per-device
 * activation token kept as two text files. A key is base32 text whose payload is checked against
 * one embedded ECDSA public key, and a token is two base64url parts whose JSON is checked against
 * a second one. Check rebuilds all state from those files under the Gate lock. When the token is
 * missing, foreign or near expiry, Check calls Activate, which posts the key on a background task,
 * saves the returned token and runs Check again. SignIn instead links the device through a
 * loopback browser page and stores the key and token the server returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Sammelkartenheft;

/// <summary>
/// The album's licence state. A key is checked by its signature, product and date.
/// Every key needs an activation token of its own for each device. The token is fetched
/// from the server in the background and renewed when it is about to expire. A device
/// can also be signed in through the browser, which stores the key and token it gets back.
/// </summary>
public static class AlbumLicense
{
    /// <summary>
    /// Codes compared against payload bytes 1 and 2 of a key. A key passes if its product byte is 4
    /// or its edition byte is 3.
    /// </summary>
    const byte ProductAlbum = 4, EditionDeveloper = 3;
    /// <summary>
    /// Every key must start with this prefix followed by a dash. Verify drops the dashes before
    /// base32 decoding.
    /// </summary>
    const string KeyPrefix = "LFE1";
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    const int LinkMinutes = 10;
    /// <summary>
    /// Day zero for the 16-bit expiry count in a key. For example, a stored 31 means this date plus
    /// 31 days.
    /// </summary>
    static readonly DateTime Epoch = new(2026, 1, 1);

    /// <summary>
    /// Base64 SubjectPublicKeyInfo used only to verify key signatures in Verify.
    /// </summary>
    const string KeyPublic =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnCGj9EWXZaHeVenVUL6qzfZfzasN4KnVo4IwoX6UW9UXdmvohi4XqHOGEY/OnifrvDe7/IA0fypFZ6ZhGjEe/A==";
    /// <summary>
    /// Base64 SubjectPublicKeyInfo used only to verify activation tokens in VerifyToken.
    /// </summary>
    const string ServerPublic =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ8CiI+JnXflxHnNPKcg9nBA2nVjmkmmGw49KQjq0pAJhIEHiQsd6EDKzBNmRka/YgZO/wFwfoxqeYVQjG/Bv5w==";

    /// <summary>
    /// One shared client for every request. Its 15-second timeout surfaces as
    /// TaskCanceledException, which Activate reports as "network".
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Guards every static field below. Monitor locks are re-entrant, so Paid can be read while
    /// Gate is already held, as SealToken does.
    /// </summary>
    static readonly object Gate = new();

    // state: read under Gate, changed by the background tasks under Gate
    static bool _paid, _busy, _sealActivated;
    /// <summary>
    /// Stays null for developer keys and for tokens whose end field is null.
    /// </summary>
    static DateTime? _end; // end date carried by the activation token
    static string _holder = "", _problem = "", _account = "";
    /// <summary>
    /// Together with Paid, this limits file re-checks to one per minute.
    /// </summary>
    static DateTime _checkedAt = DateTime.MinValue;
    /// <summary>
    /// Keeps near-expiry renewals to at most one request per hour.
    /// </summary>
    static DateTime _renewedAt = DateTime.MinValue;
    /// <summary>
    /// Non-null exactly while a sign-in is running. CancelSignIn and the end of the sign-in task
    /// set it back to null.
    /// </summary>
    static Link? _link;
    /// <summary>
    /// Rises on every visible state change, so a reader of State can detect changes by comparing
    /// numbers.
    /// </summary>
    static int _version;

    /// SYRALIN_ALBUM_LICENSE_DIR overrides the license directory.
    static string Folder =>
        Environment.GetEnvironmentVariable("SYRALIN_ALBUM_LICENSE_DIR")
        is { Length: > 0 } dir ? dir
        : Path.Combine(Platform.AppData, "SyralinJourneyman");

    /// <summary>
    /// Holds the key text, trimmed and with whitespace removed by Clean before it is saved.
    /// </summary>
    static string KeyFile => Path.Combine(Folder, "license.txt");
    /// <summary>
    /// Holds the raw token text, which SealToken hands out trimmed.
    /// </summary>
    static string TokenFile => Path.Combine(Folder, "activation.token");

    /// <summary>
    /// Trailing slashes are trimmed so that appending "/v1/..." gives exactly one slash.
    /// </summary>
    public static string Url =>
        Environment.GetEnvironmentVariable("LUKASEDITOR_LICENSE_URL")
        is { Length: > 0 } url ? url.TrimEnd('/') : "https://syralin.com";

    /// <summary>
    /// Application name plus the informational version, or "0" without that attribute, plus the
    /// platform name everywhere except Windows.
    /// </summary>
    static string App =>
        "tradingcardalbum " + (typeof(AlbumLicense).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0") +
            (OperatingSystem.IsWindows() ? "" : " " + Platform.Name);
    static string DeviceId() => Platform.DeviceId();

    /// <summary>
    /// True while a valid license is present. The files are re-checked at most once a minute.
    /// </summary>
    public static bool Paid
    {
        // Check must run under Gate because it rewrites the shared fields and may start Activate.
        get { lock (Gate) { if (DateTime.UtcNow - _checkedAt > TimeSpan.FromMinutes(1)) Check(); return _paid; } }
    }

    public static object State()
    {
        // Paid is read first so that a stale state is re-checked before the snapshot is taken.
        bool paid = Paid;
        lock (Gate) return new
        {
            licensed = paid, holder = _holder, end = _end?.ToString("yyyy-MM-dd"), busy = _busy,
            signingIn = _link != null, code = _link?.Code ?? "", problem = _problem,
            account = _account, version = _version,
        };
    }

    /// <summary>
    /// Enters a key: signature and product are checked, the format line gets its own note,
    /// everything else reads as invalid. A valid key is saved, the rest follows in the background.
    /// </summary>
    public static void Enter(string text)
    {
        // Whitespace is removed and letters are uppercased, so pasted keys with spaces or
        // lowercase still verify.
        string key = Clean(text);
        var info = Verify(key, out string? error);
        lock (Gate)
        {
            _version++;
            // Only a format error keeps its own note. A bad signature reads as "invalid".
            if (info is null) { _problem = error == "format" ? "format" : "invalid"; return; }
            // A key for another product is refused unless its edition is developer, which is the
            // same rule Check applies.
            if (info.Product != ProductAlbum && info.Edition != EditionDeveloper) { _problem = "product"; return; }
            Directory.CreateDirectory(Folder);
            File.WriteAllText(KeyFile, key);
            _problem = "";
            // With _problem just cleared, Check starts Activate itself whenever no valid token
            // exists. Activate then returns at once while busy, so the next line only starts a
            // request when none is running.
            Check();
            // Developer keys need no token to be paid, so no activation is requested here.
            if (info.Edition != EditionDeveloper) Activate(key);
        }
    }

    public static void Remove()
    {
        lock (Gate)
        {
            try
            {
                // Deletion failures are ignored. The Check that follows then reports whatever
                // files remain.
                if (File.Exists(KeyFile)) File.Delete(KeyFile);
                if (File.Exists(TokenFile)) File.Delete(TokenFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _problem = "";
            _version++;
            Check();
        }
    }

    /// <summary>
    /// Dashes survive this step and are removed later in Verify.
    /// </summary>
    static string Clean(string? text) =>
        new((text ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// The paying state from the local files alone: key and activation token must match, be unexpired
    /// and bound to this device.
    /// Foreign files, a swapped token or an expired one change nothing.
    /// </summary>
    static void Check()
    {
        // The state is reset to unpaid before checking, so any failure below leaves the album
        // unpaid with no holder and no end date.
        _checkedAt = DateTime.UtcNow;
        bool before = _paid;
        _paid = false;
        _holder = "";
        _end = null;
        string? key = Read(KeyFile);
        var info = key is null ? null : Verify(Clean(key), out _);
        if (info is not null && (info.Product == ProductAlbum || info.Edition == EditionDeveloper))
        {
            _holder = info.Holder;
            if (info.Edition == EditionDeveloper)
            {
                // A developer key is paid on its own expiry date alone. For example, expiry 0xFFFF
                // gives null and is always paid.
                _paid = info.Expires is null || DateTime.Today <= info.Expires.Value;
            }
            else
            {
                // For other keys the token must match the key id and this device, and it must not
                // be past its exp date.
                var token = VerifyToken(Read(TokenFile));
                if (token is not null && token.KeyId == info.Id && token.Device == DeviceId() &&
                    DateTime.Today <= token.Exp)
                {
                    _paid = true;
                    _end = token.End;
                    // With fewer than 7 days left, a renewal is requested while the current token
                    // still counts.
                    if ((token.Exp - DateTime.Today).TotalDays < 7 &&
                        DateTime.UtcNow - _renewedAt > TimeSpan.FromHours(1))
                    {
                        _renewedAt = DateTime.UtcNow;
                        Activate(Clean(key));
                    }
                }
                else if (!_busy && _problem.Length == 0) Activate(Clean(key));
            }
        }
        // The version rises only when the paid flag flips, not on every re-check.
        if (before != _paid) _version++;
    }

    /// <summary>
    /// The saved activation token while this device holds a valid activation of its own; otherwise null.
    /// </summary>
    public static string? SealToken()
    {
        if (!Paid) return null;
        lock (Gate)
        {
            string? key = Read(KeyFile);
            var info = key is null ? null : Verify(Clean(key), out _);
            if (info is null) return null;
            string? text = Read(TokenFile);
            var token = VerifyToken(text);
            // The token is returned only under the same id, device and date rules Check uses.
            if (token is not null && token.KeyId == info.Id && token.Device == DeviceId() &&
                DateTime.Today <= token.Exp)
                return text!.Trim();
            // A developer key gets its activation for this device once.
            if (info.Edition == EditionDeveloper && !_sealActivated && !_busy)
            {
                _sealActivated = true;
                Activate(Clean(key));
            }
            return null;
        }
    }

    /// <summary>
    /// Fetches the activation token from the server in the background and saves it.
    /// </summary>
    static void Activate(string key)
    {
        // Callers hold Gate, which makes this test-and-set of _busy atomic.
        if (_busy) return;
        _busy = true;
        // Device and app are read before the task starts, so the token can be checked against the
        // device it was requested for.
        string device = DeviceId(), app = App;
        _ = Task.Run(async () =>
        {
            string? error = null;
            try
            {
                using var response = await Http.PostAsJsonAsync(
                    Url + "/v1/activate", new { key, device, app });
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                if (root.TryGetProperty("error", out var err)) { error = err.GetString() ?? "server"; }
                else
                {
                    string text = root.GetProperty("token").GetString() ?? "";
                    var token = VerifyToken(text);
                    // A token is saved only if it verifies and names this device. Its key id is
                    // checked later by Check.
                    if (token is not null && token.Device == device)
                    {
                        Directory.CreateDirectory(Folder);
                        File.WriteAllText(TokenFile, text);
                    }
                    else error = "server";
                }
            }
            catch (HttpRequestException) { error = "network"; }
            catch (TaskCanceledException) { error = "network"; }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException
                or InvalidOperationException or IOException) { error = "server"; }
            lock (Gate)
            {
                // A network failure is not shown while an older token file exists, so offline use
                // keeps working. Every other error is shown.
                _problem = error is null || (error == "network" && File.Exists(TokenFile)) ? "" : error;
                // A server refusal deletes the stored token, so Check below drops the paid state.
                // Network failures keep it.
                if (error is not null && error != "network") try { if (File.Exists(TokenFile)) File.Delete(TokenFile); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                _busy = false;
                Check();
                _version++;
            }
        });
    }

    // --- account ---

    /// <summary>
    /// Sign in: requests a link code from the server, opens the browser and stores
    /// the key and activation token the server returns for this device.
    /// </summary>
    public static void SignIn()
    {
        Link link;
        lock (Gate)
        {
            // Sign-in is refused while another sign-in or an activation is running.
            if (_link is not null || _busy) return;
            link = _link = new Link();
            _problem = "";
            _account = "";
            _version++;
        }
        string device = DeviceId(), app = App;
        _ = Task.Run(async () =>
        {
            // Starts as "network", so a path that leaves without setting it still reports a
            // failure.
            string? error = "network";
            try
            {
                using (var response = await Http.PostAsJsonAsync(
                    Url + "/v1/account/link", new { device, app, label = App }, link.Cancel.Token))
                {
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var root = doc.RootElement;
                    string url = root.GetProperty("url").GetString() ?? "";
                    string code = root.GetProperty("code").GetString() ?? "";
                    // Publishes the code for State, unless the sign-in was cancelled meanwhile.
                    lock (Gate) { if (_link is not null) _link.Code = code; _version++; }
                    // Falls back to opening the server URL directly when no loopback listener can
                    // start.
                    Open(LocalPage(url, link.Cancel.Token) ?? url);
                    var answer = await Http.GetFromJsonAsync<JsonElement>(
                        Url + $"/v1/account/device?device={Uri.EscapeDataString(device)}", link.Cancel.Token);
                    if (answer.TryGetProperty("key", out var keyElement))
                    {
                        // Store returns null on success, "server" for a token that fails to verify
                        // or match, and "no-license" for a key of another product.
                        error = Store(keyElement.GetString() ?? "", answer.GetProperty("token").GetString() ?? "", device);
                        if (answer.TryGetProperty("email", out var emailElement))
                            _account = emailElement.GetString() ?? "";
                    }
                    else error = answer.GetProperty("error").GetString();
                }
            }
            catch (OperationCanceledException) { error = null; }
            catch (HttpRequestException) { error = "network"; }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IOException)
            { error = "server"; }
            lock (Gate)
            {
                // When false, CancelSignIn already ran. Then only a network error is still shown,
                // and any other outcome is silenced.
                bool wasLink = _link is not null;
                _link = null;
                _problem = error is null || (!wasLink && error != "network") ? "" : error;
                _busy = false;
                // Picks up a key and token that Store may just have written.
                Check();
                _version++;
            }
        });
    }

    /// <summary>Breaks off an open sign-in: the server link is cancelled, the state returns to normal.</summary>
    public static void CancelSignIn()
    {
        lock (Gate)
        {
            var link = _link;
            if (link is null) return;
            // Clearing _link first makes the background task treat what follows as cancelled.
            // Cancelling its token aborts any request still pending.
            _link = null;
            try { link.Cancel.Cancel(); } catch (ObjectDisposedException) { }
            _problem = "";
            _version++;
        }
    }

    /// <summary>Saves key + token under the license directory after checking the signature and the device.</summary>
    static string? Store(string key, string token, string device)
    {
        var info = Verify(key, out _);
        var t = info is null ? null : VerifyToken(token);
        // The token must verify, name this device and belong to the same key id. Otherwise nothing
        // is written.
        if (t is null || t.Device != device || t.KeyId != info!.Id) return "server";
        if (info.Product != ProductAlbum && info.Edition != EditionDeveloper) return "no-license";
        Directory.CreateDirectory(Folder);
        File.WriteAllText(KeyFile, key);
        File.WriteAllText(TokenFile, token);
        return null;
    }

    /// <summary>Opens the system browser.</summary>
    static void Open(string url) => Platform.Open(url);

    // --- Loopback page: one listener, a few connections at most. ---

    /// <summary>
    /// Serves a small page on localhost that forwards the browser to <paramref name="target"/>.
    /// Returns the local address, or null when no listener could be started.
    /// </summary>
    static string? LocalPage(string target, CancellationToken cancel)
    {
        TcpListener listener;
        // Port 0 lets the system pick a free loopback port, which is read back on the next line.
        try { listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); }
        catch (SocketException) { return null; }
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Serializing the target gives a quoted, escaped JavaScript string, and the script
        // replaces the page with it.
        string html = "<!doctype html><html><head><meta charset=\"utf-8\">" +
            "<meta name=\"referrer\" content=\"origin\"><title>Syralin</title></head>" +
            "<body style=\"background:#1f1d1b;color:#ede7da;font-family:sans-serif\">" +
            "<p>syralin.com …</p><script>location.replace(" +
            JsonSerializer.Serialize(target) + ");</script></body></html>";
        // Content-Length counts UTF-8 bytes, not characters, since the ellipsis takes three bytes.
        byte[] page = Encoding.UTF8.GetBytes(html);
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; " +
            $"charset=utf-8\r\nContent-Length: {page.Length}\r\nCache-Control: no-store\r\n" +
            "Connection: close\r\n\r\n");
        _ = Task.Run(async () =>
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The listener lives at most ten minutes, or until the sign-in is cancelled.
            stop.CancelAfter(TimeSpan.FromMinutes(10));
            try
            {
                // icon requests may arrive too: four connections at most
                for (int served = 0; served < 4; served++)
                {
                    // Each connection gets the same page whatever path it asks for.
                    using var client = await listener.AcceptTcpClientAsync(stop.Token);
                    using var stream = client.GetStream();
                    var buffer = new byte[4096];
                    int got = 0;
                    using (var read = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                    {
                        // A request gets three seconds to send its headers. A timeout here also
                        // ends the whole listener through the catch below.
                        read.CancelAfter(3000);
                        while (got < buffer.Length)
                        {
                            int n = await stream.ReadAsync(buffer.AsMemory(got), read.Token);
                            if (n <= 0) break;
                            got += n;
                            // Reading stops at the blank line that ends the headers, or when the
                            // 4096-byte buffer is full.
                            if (Encoding.ASCII.GetString(buffer, 0, got).Contains("\r\n\r\n")) break;
                        }
                    }
                    await stream.WriteAsync(head, stop.Token);
                    await stream.WriteAsync(page, stop.Token);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException
                or SocketException or ObjectDisposedException) { }
            finally { try { listener.Stop(); } catch (SocketException) { } }
        });
        // Returns before any browser connects, while the task above keeps serving.
        return $"http://127.0.0.1:{port}/";
    }

    static string? Read(string file)
    {
        // Missing, empty, whitespace-only and unreadable files all yield null.
        try { return File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } text ? text : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    sealed record KeyInfo(uint Id, byte Product, byte Edition, string Holder, DateTime? Expires);
    sealed record Token(uint KeyId, string Device, DateTime? End, DateTime Exp);
    sealed class Link
    {
        public string Code = "";
        public readonly CancellationTokenSource Cancel = new();
    }

    /// <summary>Checks a key: signature first, format after.</summary>
    static KeyInfo? Verify(string key, out string? error)
    {
        error = null;
        // Checking the prefix before decoding lets obviously wrong text report "format" rather
        // than "signature".
        if (!key.StartsWith(KeyPrefix + "-")) { error = "format"; return null; }
        byte[]? raw = FromBase32(key[(KeyPrefix.Length + 1)..].Replace("-", ""));
        // The last 64 bytes are the signature, so at least 12 payload bytes must remain. Payload
        // byte 11 or 13 is the holder length.
        if (raw is not { Length: >= 76 }) { error = "format"; return null; }
        byte[] payload = raw[..^64], signature = raw[^64..];
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(KeyPublic), out _);
            // The signature is r and s concatenated, 32 bytes each, over a SHA-256 hash of the
            // payload.
            if (!ec.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { error = "signature"; return null; }
        }
        catch (CryptographicException) { error = "signature"; return null; }
        // Payload byte 0 selects the layout. Version 1 keeps the holder length at byte 11 and
        // version 2 at byte 13.
        int userIndex = payload[0] == 1 ? 11 : payload[0] == 2 ? 13 : -1;
        // The length must match exactly. For example, version 1 with a 5-byte holder needs a
        // 17-byte payload, or 81 raw bytes.
        if (userIndex < 0 || payload.Length <= userIndex || payload.Length != userIndex + 1 + payload[userIndex])
        { error = "format"; return null; }
        // Bytes 5 and 6 count days from Epoch and bytes 7 to 10 give the key id, both read in
        // machine byte order.
        ushort expired = BitConverter.ToUInt16(payload, 5);
        uint id = BitConverter.ToUInt32(payload, 7);
        byte product = payload[1], edition = payload[2];
        string holder = Encoding.UTF8.GetString(payload, userIndex + 1, payload[userIndex]);
        DateTime? expires = expired == 0xFFFF ? null : Epoch.AddDays(expired);
        return new KeyInfo(id, product, edition, holder, expires);
    }

    /// <summary>The server's activation token: server signature over JSON, then fields from the payload.</summary>
    static Token? VerifyToken(string? token)
    {
        var parts = token?.Split('.');
        // Exactly two dot-separated parts are required: the JSON payload and the signature.
        if (parts is not { Length: 2 }) return null;
        try
        {
            byte[] payload = FromBase64Url(parts[0]), signature = FromBase64Url(parts[1]);
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServerPublic), out _);
            if (!ec.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // end may be JSON null for a token with no end date. Missing kid, dev, end or exp
            // fields throw and yield null below.
            DateTime? end = root.GetProperty("end").ValueKind == JsonValueKind.Null ? null
                : DateTime.Parse(root.GetProperty("end").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
            return new Token(root.GetProperty("kid").GetUInt32(), root.GetProperty("dev").GetString() ?? "",
                end, DateTime.Parse(root.GetProperty("exp").GetString()!, System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException
            or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. For example, length 6 gets "==" and length 8 gets nothing. A
        // length one past a multiple of four stays invalid and throws.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Decodes base32: O/I/L read as 0/1.</summary>
    static byte[]? FromBase32(string text)
    {
        var result = new List<byte>();
        int bits = 0, value = 0;
        foreach (char raw in text)
        {
            char c = raw == 'O' ? '0' : raw == 'I' || raw == 'L' ? '1' : raw;
            // Any character outside the alphabet, including U or a stray symbol, makes the whole
            // key unreadable.
            int i = Alphabet.IndexOf(c);
            if (i < 0) return null;
            value = (value << 5) | i;
            bits += 5;
            // Each full byte is taken from the top of the pending bits. For example, 8 symbols
            // give 40 bits, or 5 bytes, and fewer than 8 leftover bits are dropped.
            if (bits >= 8) { result.Add((byte)(value >> (bits - 8))); bits -= 8; }
        }
        return result.ToArray();
    }
}
