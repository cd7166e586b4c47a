// Stand-in for the QuabeRia API server: control routes for tests and tries (no auth, loopback only).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuabeRia.Stubs.Server
{
    public static class Admin
    {
        static object ParseItem(Folder f, string json) => f.Type switch
        {
            FolderKind.Contact => JsonSerializer.Deserialize<ContactDetails>(json, Store.Json),
            FolderKind.Appointment => JsonSerializer.Deserialize<AppointmentCacheItem>(json, Store.Json),
            FolderKind.Mail => JsonSerializer.Deserialize<Mail>(json, Store.Json),
            _ => null
        };

        public static void Map(WebApplication app, Store s)
        {
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                if (!path.StartsWith(Routes.Base + "/", StringComparison.OrdinalIgnoreCase)) { await next(); return; }
                int status = 0, delay = 0;
                lock (s.Lock)
                {
                    s.Requests.Add(ctx.Request.Method + " " + path[(Routes.Base.Length + 1)..]);
                    var fault = s.Faults.FirstOrDefault(f => path.Contains(f.Key, StringComparison.OrdinalIgnoreCase));
                    status = fault.Value;
                    if (status != 0 && s.FaultsAfter.GetValueOrDefault(fault.Key) is > 0 and var after)
                    {
                        s.FaultsAfter[fault.Key] = after - 1;
                        status = 0;
                    }
                    delay = s.Delays.FirstOrDefault(d => path.Contains(d.Key, StringComparison.OrdinalIgnoreCase)).Value;
                }
                if (delay > 0) await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(delay), ctx.RequestAborted));
                if (status == 0) await next();
                else if (status < 0) ctx.Abort();
                else if (status == 204) ctx.Response.StatusCode = 204;
                else await Api.Text("The server failed (" + status + ")", status).ExecuteAsync(ctx);
            });
            var g = app.MapGroup("/admin");
            g.AddEndpointFilter(async (ctx, next) =>
                ctx.HttpContext.Connection.RemoteIpAddress is { } ip && System.Net.IPAddress.IsLoopback(ip) ? await next(ctx) : Results.StatusCode(403));

            g.MapPost("signin/refuse", (bool on) => { lock (s.Lock) s.RefuseSignIn = on; return Results.Json(new { RefuseSignIn = on }); });
            // Requests to API paths containing `path` are answered with `status` (0 stops it) once
            // `after` more have passed: 204 with no body, a negative status drops the connection.
            g.MapPost("fail", (string path, int status, int? after) =>
            {
                lock (s.Lock) { s.FaultsAfter[path] = after ?? 0; if (status == 0) s.Faults.Remove(path); else s.Faults[path] = status; return Api.J(s.Faults); }
            });
            // Requests to API paths containing `path` are held `seconds` before they are answered (0 stops it).
            g.MapPost("delay", (string path, int seconds) =>
            {
                lock (s.Lock) { if (seconds == 0) s.Delays.Remove(path); else s.Delays[path] = seconds; return Api.J(s.Delays); }
            });
            g.MapGet("requests", () => { lock (s.Lock) return Api.J(s.Requests); });
            g.MapPost("tokens/revoke", () => { lock (s.Lock) s.AccessTokens.Clear(); return Results.Ok(); });
            g.MapGet("state", () =>
            {
                lock (s.Lock)
                    return Api.J(new { s.User, s.PushTokens, s.ErrorReports, s.Feedbacks, s.ItemMaps, NativeSyncHasUpdates = s.NativeSyncHasUpdates(), s.RefuseSignIn, s.Seq });
            });
            g.MapPost("user", async (HttpRequest r) =>
            {
                var patch = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject;
                lock (s.Lock)
                {
                    var user = JsonSerializer.SerializeToNode(s.User, Store.Json).AsObject();
                    foreach (var p in patch ?? new JsonObject()) user[p.Key] = p.Value?.DeepClone();
                    s.User = user.Deserialize<User>(Store.Json);
                    s.User.Licensed = false;
                    return Api.J(s.User);
                }
            });
            g.MapGet("folders/{folderId}", (string folderId) =>
            {
                lock (s.Lock)
                {
                    if (s.Find(folderId) is not { } f) return Results.NotFound();
                    return Api.J(new
                    {
                        Folder = s.View(f), f.NativeSync,
                        Items = f.Items.Values.Select(i => new { i.Id, i.Deleted, HasPhoto = i.Photo != null, PhotoSize = i.Photo?.Length ?? 0, Data = i.Data }).ToList()
                    });
                }
            });
            g.MapPost("folders/{folderId}/nativesync", (string folderId, bool on) =>
            {
                lock (s.Lock)
                {
                    if (s.Find(folderId) is not { } f) return Results.NotFound();
                    f.NativeSync = on;
                    return Results.Json(new { f.NativeSync });
                }
            });
            g.MapPost("folders/{folderId}/items", async (string folderId, HttpRequest r) =>
            {
                var json = await new StreamReader(r.Body).ReadToEndAsync();
                lock (s.Lock)
                {
                    if (s.Find(folderId) is not { } f) return Results.NotFound();
                    if (ParseItem(f.Folder, json) is not { } data) return Results.BadRequest("This folder type holds no items");
                    return Api.J(new { s.AddItem(f, data).Id });
                }
            });
            g.MapPut("folders/{folderId}/items/{itemId}", async (string folderId, string itemId, HttpRequest r) =>
            {
                var json = await new StreamReader(r.Body).ReadToEndAsync();
                lock (s.Lock)
                {
                    if (s.Find(folderId)?.Items.GetValueOrDefault(itemId) is not { Deleted: false } i) return Results.NotFound();
                    var f = s.Find(folderId);
                    var merged = JsonSerializer.SerializeToNode(i.Data, i.Data.GetType(), Store.Json).AsObject();
                    foreach (var p in JsonNode.Parse(json)?.AsObject() ?? new JsonObject()) merged[p.Key] = p.Value?.DeepClone();
                    i.Data = ParseItem(f.Folder, merged.ToJsonString());
                    switch (i.Data)
                    {
                        case ContactDetails c: c.UniqueId = itemId; if (c.PhotoChange != null) i.Photo = c.PhotoChange; break;
                        case AppointmentCacheItem a: a.UniqueId = itemId; break;
                        case Mail m: m.UniqueId = itemId; break;
                    }
                    s.Touch(f, i);
                    return Api.J(new { i.Id });
                }
            });
            g.MapDelete("folders/{folderId}/items/{itemId}", (string folderId, string itemId) =>
            {
                lock (s.Lock)
                {
                    if (s.Find(folderId)?.Items.GetValueOrDefault(itemId) is not { Deleted: false } i) return Results.NotFound();
                    s.Delete(i);
                    return Results.Ok();
                }
            });
        }
    }
}
