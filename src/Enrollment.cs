using System.Net.Http.Json;
using System.Text.Json;

namespace CylaVel;

internal enum EnrollmentControlPlane { Legacy, Postgres }

/// <summary>
/// Asks the enrolment service which control plane a numeric setup code belongs to.
/// </summary>
internal sealed class EnrollmentRouteProbe(string origin) : IDisposable
{
    private readonly HttpClient _http = EnrollmentHttp.Create(origin);

    public async Task<EnrollmentControlPlane> ResolveAsync(string code, CancellationToken cancellationToken)
    {
        using var reply = await EnrollmentHttp.PostAsync(_http, "/api/v2/enrollment_route.php", new { code }, cancellationToken);
        var root = reply.RootElement;
        if (!root.GetProperty("ok").GetBoolean()) throw new InvalidDataException("Enrollment route unavailable");
        return root.GetProperty("control_plane").GetString() switch
        {
            "postgres" => EnrollmentControlPlane.Postgres,
            "legacy" => EnrollmentControlPlane.Legacy,
            _ => throw new InvalidDataException("Unknown enrollment route")
        };
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Registers a pending team setup: the request id and the client's own secret go with the code,
/// the secret becomes the device's token, and the same request sent again gets the same receipt.
/// </summary>
internal sealed class TeamEnrollmentProtocol(string origin) : IDisposable
{
    private readonly HttpClient _http = EnrollmentHttp.Create(origin);

    public async Task<TeamEnrollmentReceipt> RegisterAsync(PendingTeamSetup setup, CancellationToken cancellationToken)
    {
        using var reply = await EnrollmentHttp.PostAsync(_http, "/api/v2/team_enroll.php", new
        {
            setup_protocol = 2, request_id = setup.RequestId, code = setup.Code, device_name = setup.DeviceName, secret = setup.Secret
        }, cancellationToken);
        var root = reply.RootElement;
        if (TeamSetupCodeRejectedException.Parse(root, setup) is { } rejected) throw rejected;
        if (!root.GetProperty("ok").GetBoolean()) throw new InvalidDataException(root.TryGetProperty("error", out var error) ? error.GetString() : "team_enrollment_failed");
        return new TeamEnrollmentReceipt(root.GetProperty("request_id").GetString()!, root.GetProperty("device_id").GetString()!,
            root.GetProperty("drive_id").GetString()!);
    }

    public void Dispose() => _http.Dispose();
}

internal static class EnrollmentHttp
{
    public static HttpClient Create(string origin) =>
        new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = PostgresChangeTransport.ValidateOrigin(origin),
            Timeout = TimeSpan.FromSeconds(30)
        };

    /// <summary>
    /// Refused statuses surface as HttpRequestException with their status, so callers can tell
    /// a passing outage from a final answer; a reply must be one JSON object without repeated keys.
    /// </summary>
    public static async Task<JsonDocument> PostAsync(HttpClient http, string path, object payload, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsync(path, JsonContent.Create(payload), cancellationToken);
        var body = await response.Content.ReadAsByteArrayAsync();
        if (body.Length > 65536) throw new InvalidDataException("Enrollment reply too large");
        JsonDocument? document = null;
        try { document = JsonDocument.Parse(body); } catch (JsonException) when (!response.IsSuccessStatusCode) { }
        if (document is null || !response.IsSuccessStatusCode && !(document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("setup_protocol", out _)))
        {
            document?.Dispose();
            throw new HttpRequestException("Enrollment request failed", null).WithStatus(response.StatusCode);
        }
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        if (document.RootElement.ValueKind != JsonValueKind.Object) { document.Dispose(); throw new InvalidDataException("Enrollment reply is not an object"); }
        return document;
    }
}

/// <summary>
/// Finishes a pending team setup after any interruption: it registers once (the same request
/// each time), records the receipt, saves the device's credentials and only then drops the
/// journal.
/// </summary>
internal static class TeamSetupRecovery
{
    public static async Task<DeviceCredentials?> ResumeAsync(PendingTeamSetupStore store, string origin, Func<DeviceCredentials?> readSetupCredentials,
        Action<DeviceCredentials> saveInitialCredentials, Action<string> assertFreshLocalState,
        Func<PendingTeamSetup, CancellationToken, Task<TeamEnrollmentReceipt>> register, CancellationToken cancellationToken)
    {
        var pending = store.Load();
        if (pending is null) return readSetupCredentials();
        if (!ServerOrigin.AreEquivalent(pending.Origin, origin)) throw new InvalidDataException("Pending setup belongs to another server");
        if (pending.DeviceId == "")
        {
            assertFreshLocalState(pending.SyncPath);
            pending = store.Acknowledge(await register(pending, cancellationToken));
        }
        var credentials = new DeviceCredentials
        {
            DeviceId = pending.DeviceId, DeviceName = pending.DeviceName, Token = pending.Secret, ServerBaseUrl = pending.Origin,
            SyncPath = pending.SyncPath, ControlPlane = AgentConnection.Postgres, DriveId = pending.DriveId
        };
        if (readSetupCredentials() is not { } saved || saved.DeviceId != credentials.DeviceId || saved.Token != credentials.Token)
            saveInitialCredentials(credentials);
        store.Complete(readSetupCredentials);
        return credentials;
    }

    /// <summary>
    /// A new team setup needs a machine without a connected device and a sync folder not bound to
    /// another one.
    /// </summary>
    public static void AssertFreshLocalState(string secretDirectory, string syncPath)
    {
        if (File.Exists(Path.Combine(secretDirectory, "credentials.dat")))
            throw new InvalidOperationException("เครื่องนี้มีการเชื่อมต่อเดิมอยู่แล้ว ระบบจะไม่ลงทะเบียนทับ");
        if (File.Exists(Path.Combine(syncPath, ".veltemex-work", "root-identity.json")))
            throw new InvalidOperationException("พื้นที่ซิงก์นี้เป็นของการเชื่อมต่ออื่น ระบบจะไม่ใช้ทับ");
    }
}

internal static class InitialDriveModePolicy
{
    /// <summary>
    /// A new device starts cloud-only when the server offers it, else in the sync folder.
    /// </summary>
    public static string SelectDefault(IReadOnlyList<string>? supportedStorageModes) =>
        supportedStorageModes?.Contains(StorageModes.CloudOnly) == true ? StorageModes.CloudOnly
        : supportedStorageModes?.Contains(StorageModes.Sync) == true ? StorageModes.Sync
        : throw new InvalidDataException("เซิร์ฟเวอร์ไม่ได้เสนอรูปแบบไดรฟ์ที่รองรับ");
}
