// Part of the server stand-in (see Program.cs): every route the client calls, and the
// administrator's routes.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CylaVel.ServerStandIn;

static class Routes
{
    const string V2 = "/api/v2/", Legacy = "/api/agent/";

    static IResult Json(JsonObject body, int status = 200) => Results.Text(body.ToJsonString(), "application/json", statusCode: status);

    static async Task<JsonElement> Body(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        var text = await reader.ReadToEndAsync();
        return JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone();
    }

    static string? Text(JsonElement body, string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    static bool Hex(string? value, int length) => value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The device behind the bearer token. Unknown tokens get 401, a device paused by the
    /// administrator 423, and a device on the other control plane 403.
    /// </summary>
    static Device? Authenticate(ServerState state, HttpContext context, string plane, out IResult? failure)
    {
        failure = null;
        var header = context.Request.Headers.Authorization.ToString();
        Device? device;
        lock (state.Gate)
            device = header.StartsWith("Bearer ", StringComparison.Ordinal)
                ? state.Devices.FirstOrDefault(d => d.Token == header[7..] && !d.Disconnected) : null;
        if (device is null) { failure = Json(Drive.Error("invalid_device_token"), 401); return null; }
        if (device.Paused) { failure = Json(new JsonObject { ["ok"] = false, ["status"] = "paused", ["error"] = "device_not_active" }, 423); return null; }
        var allowed = plane switch
        {
            V2 => device.ControlPlane == "postgres" || device.BridgeDigest is not null,
            Legacy => device.ControlPlane == "legacy",
            _ => true
        };
        if (!allowed) { failure = Json(Drive.Error("wrong_control_plane"), 403); return null; }
        return device;
    }

    static string Endpoint(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}/";

    public static void Map(WebApplication app, ServerState state)
    {
        var drive = state.Drive;
        var store = state.Store;

        // Heartbeat: capabilities, mode, quota, the object target, the drive and any update.
        foreach (var plane in new[] { V2, Legacy })
            app.MapPost(plane + "heartbeat.php", async context =>
            {
                var device = Authenticate(state, context, plane, out var failure);
                if (device is null) { await failure!.ExecuteAsync(context); return; }
                var body = await Body(context);
                JsonObject reply;
                lock (drive.Gate)
                {
                    device.ClientVersion = Text(body, "client_version") ?? device.ClientVersion;
                    reply = new JsonObject
                    {
                        ["ok"] = !device.Revoked, ["status"] = device.Revoked ? "revoked" : "active",
                        ["error"] = device.Revoked ? "device_revoked" : null,
                        ["revision"] = drive.Revision, ["storage_mode"] = device.StorageMode.Length == 0 ? state.SupportedModes[0] : device.StorageMode,
                        ["mode_selection_required"] = device.StorageMode.Length == 0,
                        ["supported_storage_modes"] = new JsonArray(state.SupportedModes.Select(m => (JsonNode)m).ToArray()),
                        ["quota_bytes"] = state.Options.Quota, ["used_bytes"] = drive.UsedBytes,
                        ["online_read_protocol"] = 1, ["direct_upload_protocol"] = 1, ["direct_read_window_protocol"] = 1,
                        ["direct_read_window_bytes"] = 4 * 1024 * 1024, ["sync_protocol"] = 1, ["client_preview_protocol"] = 1,
                        ["capabilities"] = new JsonObject { ["metadata_events"] = 1, ["namespace"] = 1 },
                        ["object_endpoint"] = Endpoint(context), ["object_bucket"] = store.Bucket, ["object_namespace"] = drive.NamespaceKey,
                        ["drive_id"] = device.DriveId, ["client_update"] = state.UpdateFor(device, plane)
                    };
                }
                await Json(reply).ExecuteAsync(context);
            });

        // The first storage mode of a device that was left to choose.
        foreach (var plane in new[] { V2, Legacy })
            app.MapPost(plane + "storage_mode.php", async context =>
            {
                var device = Authenticate(state, context, "", out var failure);
                if (device is null) { await failure!.ExecuteAsync(context); return; }
                var mode = Text(await Body(context), "storage_mode");
                if (mode is null || !state.SupportedModes.Contains(mode) || (device.StorageMode.Length != 0 && device.StorageMode != mode))
                { await Json(Drive.Error("storage_mode_refused")).ExecuteAsync(context); return; }
                device.StorageMode = mode;
                await Json(new JsonObject { ["ok"] = true, ["storage_mode"] = mode }).ExecuteAsync(context);
            });

        // Namespace changes: v2 through one endpoint with actions, legacy through one each.
        app.MapPost(V2 + "namespace.php", async context =>
        {
            var device = Authenticate(state, context, V2, out var failure);
            if (device is null) { await failure!.ExecuteAsync(context); return; }
            var body = await Body(context);
            var operation = Text(body, "operation_id");
            if (!Hex(operation, 32)) { await Json(Drive.Error("invalid_operation"), 400).ExecuteAsync(context); return; }
            JsonObject reply;
            lock (drive.Gate)
                reply = Text(body, "action") switch
                {
                    "mkdir" => drive.Once(operation, () => drive.Mkdir(Text(body, "relative_path") ?? "")),
                    "delete" when Hex(Text(body, "expected_snapshot"), 64) =>
                        drive.Once(operation, () => drive.Delete(Text(body, "relative_path") ?? "", operation, Text(body, "expected_snapshot"))),
                    "move" when Hex(Text(body, "expected_snapshot"), 64) =>
                        drive.Once(operation, () => drive.Move(Text(body, "old_relative_path") ?? "", Text(body, "new_relative_path") ?? "",
                            body.TryGetProperty("replace", out var replace) && replace.GetBoolean(), Text(body, "expected_snapshot"))),
                    _ => Drive.Error("invalid_action")
                };
            await Json(reply).ExecuteAsync(context);
        });
        app.MapPost(Legacy + "mkdir.php", (HttpContext context) => LegacyNamespace(state, context, body => drive.Mkdir(Text(body, "relative_path") ?? "")));
        app.MapPost(Legacy + "delete.php", (HttpContext context) => LegacyNamespace(state, context, body =>
            drive.Delete(Text(body, "relative_path") ?? "", Text(body, "operation_id"), Text(body, "expected_snapshot"))));
        app.MapPost(Legacy + "move.php", (HttpContext context) => LegacyNamespace(state, context, body =>
            drive.Move(Text(body, "old_relative_path") ?? "", Text(body, "new_relative_path") ?? "",
                body.TryGetProperty("replace", out var replace) && replace.GetBoolean(), Text(body, "expected_snapshot"))));

        app.MapGet(Legacy + "manifest.php", (HttpContext context, long since) =>
        {
            if (Authenticate(state, context, Legacy, out var failure) is null) return failure!;
            lock (drive.Gate) return Json(drive.Manifest(since));
        });

        // The ordered change log and namespace rebase snapshots.
        app.MapGet(V2 + "changes.php", (HttpContext context, long revision, long event_id, int limit, long? through) =>
        {
            if (Authenticate(state, context, V2, out var failure) is null) return failure!;
            if (limit is < 1 or > 1000 || revision < 0 || event_id < 0) return Json(Drive.Error("invalid_cursor"), 400);
            lock (drive.Gate)
            {
                if (through is { } top && (top < revision || top > drive.Revision)) return Json(Drive.Error("invalid_through"), 400);
                return Json(drive.Changes((revision, event_id), through, limit));
            }
        });
        app.MapGet(V2 + "namespace_rebase.php", (HttpContext context, string id, long after, int limit) =>
        {
            if (Authenticate(state, context, V2, out var failure) is null) return failure!;
            lock (drive.Gate)
                return drive.RebasePage(id, after, limit) is { } page ? Json(page) : Json(Drive.Error("rebase_expired"), 410);
        });

        // Read windows (both planes), legacy chunk tickets and file identities.
        foreach (var plane in new[] { V2, Legacy })
            app.MapGet(plane + (plane == V2 ? "read_window.php" : "object_read_window.php"),
                (HttpContext context, string path, long revision, long offset, int window_bytes, string sha256) =>
            {
                if (Authenticate(state, context, plane, out var failure) is null) return failure!;
                Entry? file;
                lock (drive.Gate) file = drive.Find(path);
                if (file is null || file.IsDirectory || file.Revision != revision || file.Sha256 != sha256 || !store.Has(sha256)) return Json(Drive.Error("generation_unavailable"), 404);
                if (window_bytes is not (4 * 1024 * 1024 or 8 * 1024 * 1024) || offset < 0 || offset > file.Size) return Json(Drive.Error("invalid_window"), 400);
                var eof = offset == file.Size;
                var start = eof ? file.Size : offset / window_bytes * window_bytes;
                var length = eof ? 0 : (int)Math.Min(window_bytes, file.Size - start);
                var chunks = new JsonArray();
                if (length > 0)
                {
                    using var stream = File.OpenRead(store.ObjectFile(sha256));
                    stream.Seek(start, SeekOrigin.Begin);
                    var bytes = new byte[length];
                    stream.ReadExactly(bytes);
                    for (var at = 0; at < length; at += ObjectStore.BlockBytes)
                        chunks.Add(ObjectStore.Hex(SHA256.HashData(bytes.AsSpan(at, Math.Min(ObjectStore.BlockBytes, length - at)))));
                }
                var expires = ObjectStore.Now + 300;
                var key = store.Key(drive.NamespaceKey, sha256);
                var id = store.Issue(new Ticket(eof ? "HEAD" : "GET", key, expires, start, length));
                return Json(new JsonObject
                {
                    ["ok"] = true, ["method"] = eof ? "HEAD" : "GET", ["url"] = Endpoint(context).TrimEnd('/') + key + "?ticket=" + id,
                    ["expires_at"] = expires, ["offset"] = start, ["length"] = length, ["version_id"] = store.Version(sha256), ["chunks"] = chunks
                });
            });
        app.MapGet(Legacy + "object_read_ticket.php", (HttpContext context, string path, long revision, long offset, int length, string sha256) =>
        {
            if (Authenticate(state, context, Legacy, out var failure) is null) return failure!;
            Entry? file;
            lock (drive.Gate) file = drive.Find(path);
            if (file is null || file.IsDirectory || file.Revision != revision || file.Sha256 != sha256 || !store.Has(sha256)) return Json(Drive.Error("generation_unavailable"), 404);
            if (offset < 0 || offset > file.Size || length is < 1 or > 262144 || (offset != file.Size && offset % 262144 != 0)) return Json(Drive.Error("invalid_range"), 400);
            var eof = offset == file.Size;
            var count = eof ? 0 : (int)Math.Min(length, file.Size - offset);
            var chunk = "";
            if (!eof)
            {
                using var stream = File.OpenRead(store.ObjectFile(sha256));
                stream.Seek(offset, SeekOrigin.Begin);
                var bytes = new byte[count];
                stream.ReadExactly(bytes);
                chunk = ObjectStore.Hex(SHA256.HashData(bytes));
            }
            var expires = ObjectStore.Now + 300;
            var key = store.Key(drive.NamespaceKey, sha256);
            var id = store.Issue(new Ticket(eof ? "HEAD" : "GET", key, expires, offset, count));
            return Json(new JsonObject
            {
                ["ok"] = true, ["method"] = eof ? "HEAD" : "GET", ["url"] = Endpoint(context).TrimEnd('/') + key + "?ticket=" + id,
                ["range"] = eof ? null : $"bytes={offset}-{offset + count - 1}", ["expires_at"] = expires, ["offset"] = offset, ["length"] = count,
                ["file_size"] = file.Size, ["file_sha256"] = file.Sha256, ["chunk_sha256"] = eof ? null : chunk,
                ["revision"] = file.Revision, ["object_version_id"] = store.Version(sha256)
            });
        });
        app.MapGet(Legacy + "object_stat.php", (HttpContext context, string path) =>
        {
            if (Authenticate(state, context, Legacy, out var failure) is null) return failure!;
            lock (drive.Gate)
                return drive.Find(path) is { IsDirectory: false } file
                    ? Json(new JsonObject { ["ok"] = true, ["file"] = file.ToJson() })
                    : Json(Drive.Error("not_found"), 404);
        });

        // Whole-file download bound to a revision by If-Match (both planes).
        app.MapGet("/api/files/download", async (HttpContext context, string path) =>
        {
            var device = Authenticate(state, context, "", out var failure);
            if (device is null) { await failure!.ExecuteAsync(context); return; }
            Entry? file;
            lock (drive.Gate) file = drive.Find(path);
            if (file is null || file.IsDirectory || !store.Has(file.Sha256)) { context.Response.StatusCode = 404; return; }
            var match = context.Request.Headers.IfMatch.ToString();
            if (match.Length > 0 && match != $"\"{file.Revision}\"") { context.Response.StatusCode = 412; return; }
            context.Response.ContentLength = file.Size;
            context.Response.Headers.ETag = $"\"{file.Revision}\"";
            await context.Response.SendFileAsync(store.ObjectFile(file.Sha256));
        });

        // Upload control: begin, inspect, parts, complete.
        app.MapPost(V2 + "upload.php", (HttpContext context) => UploadControl(state, context, V2));
        app.MapPost("/api/rest/v1.0.0/device-multipart.php", (HttpContext context) => UploadControl(state, context, Legacy));

        // The object store itself.
        app.MapMethods("/{bucket}/drives/{ns}/objects/{prefix}/{sha}", ["PUT", "GET", "HEAD"], (HttpContext context, string sha) => ObjectRequest(state, context, sha));

        // Client updates: the package, and the progress the client reports.
        foreach (var plane in new[] { V2, Legacy })
        {
            app.MapGet(plane + "client_update.php", async (HttpContext context, string command_id) =>
            {
                var device = Authenticate(state, context, plane, out var failure);
                if (device is null) { await failure!.ExecuteAsync(context); return; }
                if (state.Update is not { } update || command_id != state.CommandId(device)) { context.Response.StatusCode = 404; return; }
                var from = 0L;
                if (context.Request.Headers.Range.ToString() is { Length: > 0 } range && Regex.Match(range, @"^bytes=(\d+)-$") is { Success: true } m)
                    from = long.Parse(m.Groups[1].Value);
                if (from >= update.Size) { context.Response.StatusCode = 416; return; }
                if (from > 0)
                {
                    context.Response.StatusCode = 206;
                    context.Response.Headers.ContentRange = $"bytes {from}-{update.Size - 1}/{update.Size}";
                }
                context.Response.ContentLength = update.Size - from;
                await context.Response.SendFileAsync(update.File, from, update.Size - from);
            });
            app.MapPost(plane + "client_update_status.php", async context =>
            {
                var device = Authenticate(state, context, plane, out var failure);
                if (device is null) { await failure!.ExecuteAsync(context); return; }
                var body = await Body(context);
                var status = Text(body, "status") ?? "";
                var line = $"{Text(body, "command")} {status} {(body.TryGetProperty("progress", out var p) ? p.GetInt32() : 0)} {Text(body, "error")}".TrimEnd();
                lock (state.Gate) device.UpdateReports.Add(line);
                Console.WriteLine($"update report from {device.Id}: {line}");
                await Json(new JsonObject { ["ok"] = true, ["accepted"] = status == "applying" }).ExecuteAsync(context);
            });
        }

        // Legacy enrolment and sessions.
        app.MapPost(Legacy + "enroll.php", async context =>
        {
            var body = await Body(context);
            var code = Text(body, "code") ?? "";
            var name = (Text(body, "device_name") ?? "").Trim();
            JsonObject reply;
            lock (state.Gate)
            {
                if (!string.Equals(code, state.Options.LegacyCode, StringComparison.OrdinalIgnoreCase)) reply = Drive.Error("invalid_or_expired_code");
                else if (name.Length == 0 || state.Devices.Any(d => !d.Revoked && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))) reply = Drive.Error("duplicate_device_name");
                else
                {
                    var device = state.NewDevice(name, "legacy");
                    reply = new JsonObject
                    {
                        ["ok"] = true, ["device_id"] = device.Id, ["device_token"] = device.Token, ["drive_id"] = device.DriveId, ["control_plane"] = device.ControlPlane
                    };
                }
            }
            await Json(reply).ExecuteAsync(context);
        });
        app.MapPost(Legacy + "reconnect.php", async context =>
        {
            var body = await Body(context);
            var code = Text(body, "code") ?? "";
            JsonObject reply;
            lock (state.Gate)
            {
                var device = state.Devices.FirstOrDefault(d => d.Id == Text(body, "device_id"));
                if (device is null) reply = Drive.Error("invalid_credentials");
                else if (device.Paused || device.Revoked) reply = Drive.Error("device_not_active");
                else if (device.FailedSignIns >= 5) reply = Drive.Error("login_rate_limited");
                else if (code != state.Options.LegacyCode && code != state.Options.TeamCode) { device.FailedSignIns++; reply = Drive.Error("invalid_credentials"); }
                else
                {
                    device.FailedSignIns = 0;
                    device.Disconnected = false;
                    device.Name = (Text(body, "device_name") ?? device.Name).Trim();
                    device.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                    reply = new JsonObject { ["ok"] = true, ["device_token"] = device.Token, ["control_plane"] = device.ControlPlane };
                }
            }
            await Json(reply).ExecuteAsync(context);
        });
        app.MapPost(Legacy + "disconnect.php", async context =>
        {
            var device = Authenticate(state, context, Legacy, out var failure);
            if (device is null) { await failure!.ExecuteAsync(context); return; }
            lock (state.Gate) device.Disconnected = true;
            Console.WriteLine($"device {device.Id} disconnected");
            await Json(new JsonObject { ["ok"] = true }).ExecuteAsync(context);
        });

        // Team enrolment: which route a code takes, and the registration of a pending setup.
        app.MapPost(V2 + "enrollment_route.php", async context =>
        {
            // The route follows the code's shape (digits of the team code's length), not its
            // validity: a mistyped team code reaches team enrolment and is rejected there.
            var code = Text(await Body(context), "code") ?? "";
            var team = code.Length == state.Options.TeamCode.Length && code.All(char.IsAsciiDigit);
            await Json(new JsonObject { ["ok"] = true, ["control_plane"] = team ? "postgres" : "legacy" }).ExecuteAsync(context);
        });
        app.MapPost(V2 + "team_enroll.php", async context =>
        {
            var body = await Body(context);
            var request = Text(body, "request_id") ?? "";
            var secret = Text(body, "secret") ?? "";
            JsonObject reply;
            lock (state.Gate)
            {
                if (!Hex(request, 32) || !Hex(secret, 64)) reply = Drive.Error("invalid_request");
                else if (state.TeamRequests.TryGetValue(request, out var done)) reply = (JsonObject)done.DeepClone();
                else if (Text(body, "code") != state.Options.TeamCode)
                    reply = new JsonObject { ["ok"] = false, ["setup_protocol"] = 2, ["request_id"] = request, ["error"] = "invalid_or_expired_code" };
                else
                {
                    // The client's own secret becomes the device's bearer token.
                    var device = state.NewDevice((Text(body, "device_name") ?? "").Trim(), "postgres", token: secret);
                    reply = state.TeamRequests[request] = new JsonObject
                    {
                        ["ok"] = true, ["setup_protocol"] = 2, ["request_id"] = request, ["device_id"] = device.Id, ["drive_id"] = device.DriveId
                    };
                }
            }
            await Json(reply).ExecuteAsync(context);
        });

        // The move of a legacy device to the v2 control plane.
        app.MapPost(Legacy + "session_bridge.php", async context =>
        {
            var device = Authenticate(state, context, Legacy, out var failure);
            if (device is null) { await failure!.ExecuteAsync(context); return; }
            if (!state.Options.Bridge) { await Json(new JsonObject { ["ok"] = true, ["offered"] = false }).ExecuteAsync(context); return; }
            lock (state.Gate) device.BridgeDigest ??= ObjectStore.Hex(SHA256.HashData(RandomNumberGenerator.GetBytes(32)));
            long revision;
            lock (drive.Gate) revision = Math.Max(1, drive.Revision);
            await Json(new JsonObject
            {
                ["ok"] = true, ["offered"] = true, ["device_id"] = device.Id, ["plan_digest"] = device.BridgeDigest,
                ["bootstrap_revision"] = revision, ["control_plane"] = "postgres", ["storage_mode"] = "cloud_only"
            }).ExecuteAsync(context);
        });
        app.MapPost(V2 + "session_bridge_confirm.php", async context =>
        {
            var device = Authenticate(state, context, V2, out var failure);
            if (device is null) { await failure!.ExecuteAsync(context); return; }
            var digest = Text(await Body(context), "plan_digest");
            if (digest is null || digest != device.BridgeDigest) { await Json(Drive.Error("unknown_bridge")).ExecuteAsync(context); return; }
            lock (state.Gate) { device.ControlPlane = "postgres"; device.BridgeConfirmed = true; device.StorageMode = "cloud_only"; }
            Console.WriteLine($"device {device.Id} moved to the v2 control plane");
            await Json(new JsonObject { ["ok"] = true, ["confirmed"] = true, ["plan_digest"] = digest }).ExecuteAsync(context);
        });

        Admin.Map(app, state);
    }

    static async Task LegacyNamespace(ServerState state, HttpContext context, Func<JsonElement, JsonObject> run)
    {
        var device = Authenticate(state, context, Legacy, out var failure);
        if (device is null) { await failure!.ExecuteAsync(context); return; }
        var body = await Body(context);
        JsonObject reply;
        lock (state.Drive.Gate) reply = state.Drive.Once(Text(body, "operation_id"), () => run(body));
        await Json(reply).ExecuteAsync(context);
    }

    static JsonObject UploadTicket(ServerState state, HttpContext context, UploadSession session, int number)
    {
        var multipart = session.PartSizes.Length > 1;
        var size = session.PartSizes[number - 1];
        var checksum = Convert.ToBase64String(Convert.FromHexString(session.PartShas[number - 1]));
        var key = state.Store.Key(state.Drive.NamespaceKey, session.Sha256);
        var expires = ObjectStore.Now + 300;
        var id = state.Store.Issue(new Ticket("PUT", key, expires, PartNumber: multipart ? number : 0, UploadId: multipart ? session.Id : "", Size: size, Checksum: checksum));
        var headers = new JsonObject { ["content-length"] = size.ToString(), ["x-amz-checksum-sha256"] = checksum };
        if (!multipart) { headers["content-type"] = "application/octet-stream"; headers["x-amz-meta-veltemex-sha256"] = session.Sha256; }
        var ticket = new JsonObject
        {
            ["method"] = "PUT", ["expires_at"] = expires, ["headers"] = headers,
            ["url"] = Endpoint(context).TrimEnd('/') + key + (multipart ? $"?partNumber={number}&uploadId={session.Id}&ticket={id}" : "?ticket=" + id)
        };
        if (multipart) ticket["part_number"] = number;
        return ticket;
    }

    static JsonObject Completed(UploadSession session) => new()
    {
        ["upload_id"] = session.Id, ["status"] = "completed", ["ok"] = true, ["file"] = session.Committed!.DeepClone()
    };

    /// <summary>
    /// Records the finished object in the namespace; a changed path turns into a conflict copy.
    /// </summary>
    static JsonObject Commit(ServerState state, UploadSession session)
    {
        Entry? entry;
        lock (state.Drive.Gate) entry = state.Drive.Commit(session.DevicePath, session.PreviousRevision, session.Size, session.Sha256);
        if (entry is null) return new JsonObject { ["upload_id"] = session.Id, ["status"] = "failed", ["ok"] = false, ["error"] = "invalid_path" };
        session.Status = "completed";
        session.Committed = entry.ToJson();
        Console.WriteLine($"uploaded {entry.Path} revision {entry.Revision} ({entry.Size} bytes)");
        return Completed(session);
    }

    static async Task UploadControl(ServerState state, HttpContext context, string plane)
    {
        var device = Authenticate(state, context, plane, out var failure);
        if (device is null) { await failure!.ExecuteAsync(context); return; }
        var body = await Body(context);
        var store = state.Store;
        JsonObject reply;
        UploadSession? session = null;
        if (Text(body, "action") != "begin")
            lock (store.Gate) session = store.Uploads.GetValueOrDefault(Text(body, "upload_id") ?? "");
        if (Text(body, "action") != "begin" && (session is null || session.Device != device.Id))
            reply = new JsonObject { ["ok"] = false, ["status"] = "failed", ["error"] = "unknown_upload" };
        else switch (Text(body, "action"))
        {
            case "begin":
                reply = Begin(state, context, device, body);
                break;
            case "inspect" when session!.Status == "completed":
            case "complete" when session!.Status == "completed":
                reply = Completed(session);
                break;
            case "inspect":
                reply = new JsonObject { ["upload_id"] = session.Id, ["status"] = session.Status };
                if (session.PartSizes.Length == 1) reply["ticket"] = UploadTicket(state, context, session, 1);
                else
                    lock (store.Gate)
                        reply["uploaded_parts"] = new JsonArray(session.Parts.OrderBy(p => p.Key).Select(p => (JsonNode)new JsonObject { ["number"] = p.Key, ["checksum"] = p.Value }).ToArray());
                break;
            case "parts":
                var numbers = body.GetProperty("numbers").EnumerateArray().Select(n => n.GetInt32()).ToArray();
                reply = numbers.Any(n => n < 1 || n > session.PartSizes.Length)
                    ? new JsonObject { ["ok"] = false, ["status"] = "failed", ["error"] = "invalid_part" }
                    : new JsonObject
                    {
                        ["upload_id"] = session.Id, ["status"] = "uploading",
                        ["tickets"] = new JsonArray(numbers.Select(n => (JsonNode)UploadTicket(state, context, session, n)).ToArray())
                    };
                break;
            case "complete" when session.PartSizes.Length == 1:
                reply = store.Has(session.Sha256) && (Text(body, "etag") is null || Text(body, "etag") == store.Version(session.Sha256))
                    ? Commit(state, session)
                    : new JsonObject { ["upload_id"] = session.Id, ["status"] = "uploading", ["ok"] = false, ["error"] = "object_missing" };
                break;
            case "complete":
                string? assembled;
                lock (store.Gate) assembled = session.Parts.Count == session.PartSizes.Length ? store.Assemble(session) : null;
                if (assembled is null) reply = new JsonObject { ["upload_id"] = session.Id, ["status"] = "uploading", ["ok"] = false, ["error"] = "parts_incomplete" };
                else { store.Store(session.Sha256, assembled); reply = Commit(state, session); }
                break;
            default:
                reply = new JsonObject { ["ok"] = false, ["status"] = "failed", ["error"] = "invalid_action" };
                break;
        }
        await Json(reply).ExecuteAsync(context);
    }

    /// <summary>
    /// Checks the manifest the client computed: the part layout for 16 MiB parts and one chunk
    /// hash per 256 KiB of each part.
    /// </summary>
    static JsonObject Begin(ServerState state, HttpContext context, Device device, JsonElement body)
    {
        var operation = Text(body, "operation_id");
        var path = Text(body, "path");
        var manifest = body.GetProperty("manifest");
        var size = manifest.GetProperty("size").GetInt64();
        var sha = manifest.GetProperty("sha256").GetString() ?? "";
        var parts = manifest.GetProperty("parts").EnumerateArray().Select(p => (Size: p.GetProperty("size").GetInt32(), Sha: p.GetProperty("sha256").GetString() ?? "")).ToArray();
        var chunks = manifest.GetProperty("chunks").EnumerateArray().Select(c => c.GetString() ?? "").ToArray();
        var expectedParts = Math.Max(1, (int)((size + ObjectStore.PartBytes - 1) / ObjectStore.PartBytes));
        var expectedChunks = parts.Sum(p => (p.Size + ObjectStore.BlockBytes - 1) / ObjectStore.BlockBytes);
        if (!Hex(operation, 32) || !Drive.ValidPath(path) || !Hex(sha, 64) || size < 0 || parts.Length != expectedParts
            || parts.Select((p, i) => p.Size != (i < parts.Length - 1 ? ObjectStore.PartBytes : size - (long)ObjectStore.PartBytes * (parts.Length - 1))).Any(bad => bad)
            || parts.Any(p => !Hex(p.Sha, 64)) || chunks.Length != expectedChunks || chunks.Any(c => !Hex(c, 64)))
            return new JsonObject { ["ok"] = false, ["status"] = "failed", ["error"] = "invalid_manifest" };
        var id = ObjectStore.Hex(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(device.Id + "\n" + operation)));
        UploadSession session;
        lock (state.Store.Gate)
        {
            if (state.Store.Uploads.TryGetValue(id, out var existing))
                return existing.Status == "completed" ? Completed(existing)
                    : new JsonObject { ["upload_id"] = id, ["status"] = existing.Status, ["part_bytes"] = ObjectStore.PartBytes, ["part_count"] = existing.PartSizes.Length,
                        ["ticket"] = existing.PartSizes.Length == 1 ? UploadTicket(state, context, existing, 1) : null };
            lock (state.Drive.Gate)
            {
                var replaced = state.Drive.Find(path!) is { IsDirectory: false } current ? current.Size : 0;
                if (state.Drive.UsedBytes - replaced + size > state.Options.Quota)
                    return new JsonObject { ["ok"] = false, ["status"] = "failed", ["error"] = "quota_exceeded" };
            }
            session = new UploadSession
            {
                Id = id, DevicePath = path!, Sha256 = sha, Device = device.Id, Size = size,
                PreviousRevision = body.TryGetProperty("previous_revision", out var previous) ? previous.GetInt64() : 0,
                PartSizes = parts.Select(p => p.Size).ToArray(), PartShas = parts.Select(p => p.Sha).ToArray(), Chunks = chunks
            };
            state.Store.Uploads[id] = session;
        }
        // Content the store already holds needs no bytes.
        if (state.Store.Has(sha)) return Commit(state, session);
        var reply = new JsonObject { ["upload_id"] = id, ["status"] = "uploading", ["part_bytes"] = ObjectStore.PartBytes, ["part_count"] = parts.Length };
        if (parts.Length == 1) reply["ticket"] = UploadTicket(state, context, session, 1);
        return reply;
    }

    static async Task ObjectRequest(ServerState state, HttpContext context, string sha)
    {
        var store = state.Store;
        var method = context.Request.Method;
        // Access here rests only on a ticket the stub issued and now redeems from the request,
        // unlike Amazon S3, which authorizes a request by its signature.
        var ticket = store.Redeem(context.Request, method);
        if (ticket is null) { context.Response.StatusCode = 403; return; }
        if (method == "PUT")
        {
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var checksum = Convert.ToBase64String(SHA256.HashData(bytes));
            if (bytes.Length != ticket.Size || context.Request.Headers["x-amz-checksum-sha256"].ToString() != ticket.Checksum || checksum != ticket.Checksum)
            { context.Response.StatusCode = 400; return; }
            if (ticket.PartNumber == 0)
            {
                if (ObjectStore.Hex(SHA256.HashData(bytes)) != sha) { context.Response.StatusCode = 400; return; }
                var temporary = store.ObjectFile(sha) + ".put-" + Guid.NewGuid().ToString("N");
                await File.WriteAllBytesAsync(temporary, bytes);
                string version;
                lock (store.Gate) version = store.Store(sha, temporary);
                // A single-object PUT here answers with a version id but no ETag header, unlike
                // Amazon S3, whose PutObject always returns an ETag.
                context.Response.Headers["x-amz-version-id"] = version;
                return;
            }
            if (context.Request.Query["partNumber"] != ticket.PartNumber.ToString() || context.Request.Query["uploadId"] != ticket.UploadId)
            { context.Response.StatusCode = 400; return; }
            await File.WriteAllBytesAsync(store.PartFile(ticket.UploadId, ticket.PartNumber), bytes);
            lock (store.Gate)
                if (store.Uploads.TryGetValue(ticket.UploadId, out var session)) session.Parts[ticket.PartNumber] = checksum;
            context.Response.Headers.ETag = $"\"{ObjectStore.Hex(SHA256.HashData(bytes))}\"";
            return;
        }
        if (!store.Has(sha)) { context.Response.StatusCode = 404; return; }
        context.Response.Headers["x-amz-meta-veltemex-sha256"] = sha;
        context.Response.Headers["x-amz-version-id"] = store.Version(sha);
        var size = store.Length(sha);
        if (method == "HEAD") { context.Response.ContentLength = size; return; }
        // A GET must ask for exactly the range its ticket was issued for.
        if (context.Request.Headers.Range.ToString() != $"bytes={ticket.Offset}-{ticket.Offset + ticket.Length - 1}")
        { context.Response.StatusCode = 416; return; }
        // Each GET that passes answers 206 with only the ticket's range. Amazon S3 differs: it
        // serves any satisfiable range, and it returns the whole object with 200 when no Range
        // header is sent.
        context.Response.StatusCode = 206;
        context.Response.Headers.ContentRange = $"bytes {ticket.Offset}-{ticket.Offset + ticket.Length - 1}/{size}";
        context.Response.ContentLength = ticket.Length;
        await context.Response.SendFileAsync(store.ObjectFile(sha), ticket.Offset, ticket.Length);
    }
}
