/*
 * Serves an album store and a licence over HTTP, with every request going through one middleware
 * before its route. One AlbumStore is made at start-up over the default folder and is shared by
 * all routes. It gets a daily auto-backup before the server runs. Argument, invalid-data and JSON
 * errors thrown by any route become a 400 reply whose body is the exception message. The licence
 * routes that change something reply with the licence state as it is after the change.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Sammelkartenheft;

// Serves the front end's calls as JSON routes on the address given with --urls.
var app = WebApplication.CreateBuilder(args).Build();
var store = new AlbumStore(AlbumStore.DefaultFolder);
// Runs once, synchronously, before app.Run, so a due backup exists before the first request; its
// result is ignored here.
store.AutoBackup(TimeSpan.FromDays(1));

app.Use(async (context, next) =>
{
    // KeepOpened, SavePicture and Text read the request body synchronously.
    context.Features.Get<IHttpBodyControlFeature>()!.AllowSynchronousIO = true;
    try { await next(context); }
    catch (Exception ex) when (ex is ArgumentException or InvalidDataException or JsonException)
    {
        context.Response.StatusCode = 400;
        await context.Response.WriteAsync(ex.Message);
    }
});

app.MapGet("/album", () => Results.Content(store.Load(AlbumLicense.Paid), "application/json"));
app.MapPut("/album/state", (Stream body) => store.WriteState(Text(body)));
app.MapPut("/album/designs", (Stream body) => store.WriteDesigns(Text(body)));
app.MapPut("/album/cards/{id}", (string id, Stream body) => store.WriteCard(id, Text(body)));
app.MapDelete("/album/cards/{id}", (string id) => store.DeleteCard(id));
app.MapPost("/album/export", (bool backup = false, bool history = false, string? title = null, string? file = null) =>
    store.Export(backup, history, title, file));
// Open and Restore both read what KeepOpened makes of the uploaded bytes, so opening an upload and
// opening a file on disk take the same path.
app.MapPost("/album/open", (Stream body) => Results.Content(AlbumStore.Open(store.KeepOpened(body)), "application/json"));
app.MapPost("/album/restore", (Stream body) => store.Restore(store.KeepOpened(body)));
app.MapPost("/album/picture", (string? name, Stream body) => store.SavePicture(name, body));

app.MapGet("/license", AlbumLicense.State);
app.MapPut("/license", (Stream body) => { AlbumLicense.Enter(Text(body)); return AlbumLicense.State(); });
app.MapDelete("/license", () => { AlbumLicense.Remove(); return AlbumLicense.State(); });
app.MapPost("/license/signin", () => { AlbumLicense.SignIn(); return AlbumLicense.State(); });
app.MapDelete("/license/signin", () => { AlbumLicense.CancelSignIn(); return AlbumLicense.State(); });
// A missing token becomes an empty body rather than null.
app.MapGet("/license/seal", () => AlbumLicense.SealToken() ?? "");

app.Run();

// Reads the whole body as text with a blocking call, which is why the middleware turns on
// synchronous IO.
static string Text(Stream body) => new StreamReader(body).ReadToEnd();
