// Stand-in for the licence and sign-in server that AlbumLicense calls at AlbumLicense.Url.
// It always refuses: it hands out no key and no activation token, and makes none.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.Create(args);
var deviceOfCode = new ConcurrentDictionary<string, string>();
var opened = new ConcurrentDictionary<string, TaskCompletionSource>(); // by device, its newest link

app.MapPost("/v1/activate", () => new { error = "refused" });

app.MapPost("/v1/account/link", (HttpRequest request, JsonElement body) =>
{
    var device = body.GetProperty("device").GetString() ?? "";
    var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
    deviceOfCode[code] = device;
    opened[device] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    return new { url = $"{request.Scheme}://{request.Host}/link/{code}", code };
});

app.MapGet("/link/{code}", (string code) =>
{
    if (deviceOfCode.TryGetValue(code, out var device) && opened.TryGetValue(device, out var link))
        link.TrySetResult();
    return "Sign-in is not available here.";
});

app.MapGet("/v1/account/device", async (string device) =>
{
    if (opened.TryGetValue(device, out var link))
        await Task.WhenAny(link.Task, Task.Delay(TimeSpan.FromSeconds(10)));
    else
        await Task.Delay(TimeSpan.FromSeconds(10));
    return new { error = "no-license" };
});

app.Run();
