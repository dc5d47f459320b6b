// Part of the server stand-in (see Program.cs): the administrator's side, for a person or a test
// on this machine.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CylaVel.ServerStandIn;

static class Admin
{
    public static void Map(WebApplication app, ServerState state)
    {
        Device? Find(string device) { lock (state.Gate) return state.Devices.FirstOrDefault(d => d.Id == device || d.Name == device); }
        IResult Set(string device, Action<Device> change, string what)
        {
            if (Find(device) is not { } found) return Results.NotFound();
            lock (state.Gate) change(found);
            Console.WriteLine($"admin: device {found.Id} {what}");
            return Results.Ok();
        }
        app.MapPost("/admin/pause", (string device) => Set(device, d => d.Paused = true, "paused"));
        app.MapPost("/admin/resume", (string device) => Set(device, d => d.Paused = false, "resumed"));
        app.MapPost("/admin/revoke", (string device) => Set(device, d => d.Revoked = true, "revoked"));
        app.MapPost("/admin/mode", (string device, string mode) =>
            mode is "cloud_only" or "sync" ? Set(device, d => d.StorageMode = mode, "storage mode " + mode) : Results.BadRequest());

        // A file added or removed at the server, as another device would.
        app.MapPost("/admin/put", async (HttpContext context, string path) =>
        {
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var sha = ObjectStore.Hex(SHA256.HashData(bytes));
            var temporary = state.Store.ObjectFile(sha) + ".admin-" + Guid.NewGuid().ToString("N");
            await File.WriteAllBytesAsync(temporary, bytes);
            lock (state.Store.Gate) state.Store.Store(sha, temporary);
            Entry? entry;
            lock (state.Drive.Gate) entry = state.Drive.Commit(path, state.Drive.Find(path)?.Revision ?? 0, bytes.Length, sha);
            return entry is null ? Results.BadRequest() : Results.Text(entry.ToJson().ToJsonString(), "application/json");
        });
        app.MapPost("/admin/mkdir", (string path) => { lock (state.Drive.Gate) return Results.Text(state.Drive.Mkdir(path).ToJsonString(), "application/json"); });
        app.MapPost("/admin/delete", (string path) => { lock (state.Drive.Gate) return Results.Text(state.Drive.Delete(path, null, null).ToJsonString(), "application/json"); });

        app.MapGet("/admin/state", () =>
        {
            JsonObject reply;
            lock (state.Gate)
                reply = new JsonObject
                {
                    ["drive_id"] = state.Drive.DriveId,
                    ["devices"] = new JsonArray(state.Devices.Select(d => (JsonNode)new JsonObject
                    {
                        ["id"] = d.Id, ["name"] = d.Name, ["control_plane"] = d.ControlPlane, ["storage_mode"] = d.StorageMode,
                        ["paused"] = d.Paused, ["revoked"] = d.Revoked, ["disconnected"] = d.Disconnected, ["client_version"] = d.ClientVersion,
                        ["update_reports"] = new JsonArray(d.UpdateReports.Select(r => (JsonNode)r).ToArray())
                    }).ToArray())
                };
            lock (state.Drive.Gate)
            {
                reply["revision"] = state.Drive.Revision;
                reply["entries"] = new JsonArray(state.Drive.Live.OrderBy(e => e.Path, StringComparer.Ordinal).Select(e => (JsonNode)e.ToJson()).ToArray());
            }
            return Results.Text(reply.ToJsonString(), "application/json");
        });
    }
}
