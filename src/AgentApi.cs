/*
 * Routes device traffic to either the legacy ApiClient or PostgresAgentApi, based on the exact
 * ControlPlane string in the stored credentials. Every factory and check goes through IsPostgres,
 * so an unrecognized backend throws InvalidDataException instead of falling back to a default.
 * Storage modes and update commands are checked against the backend before an engine is built or
 * an update is accepted. Both transports are returned through IAgentApi, and callers pick their
 * path by whether the instance is PostgresAgentApi.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CylaVel;
/// Picks the legacy or PostgreSQL transport from the stored connection backend;
/// unknown backends are rejected so existing credentials and queues stay untouched.
internal static class AgentConnection
{
    internal const string Legacy="legacy",Postgres="postgres";
    /// <summary>
    /// The match is exact and case-sensitive; any other value, null included, falls to the discard
    /// arm and throws.
    /// </summary>
    internal static bool IsPostgres(DeviceCredentials credentials)=>
        credentials.ControlPlane switch
        {
            Legacy=>false,
            Postgres=>true,
            _=>throw new InvalidDataException(
                "Unknown connection backend; existing credentials and queues are preserved")
        };
    internal static IAgentApi CreateApi(DeviceCredentials credentials)=>
        IsPostgres(credentials) ? new PostgresAgentApi(credentials) :
        new ApiClient(credentials.ServerBaseUrl,credentials.Token);
    /// <summary>
    /// Only PostgresAgentApi has a dedicated update heartbeat; for the legacy transport the update
    /// state is derived from the ordinary heartbeat response.
    /// </summary>
    internal static async Task<UpdateControlState> ReadUpdateHeartbeatAsync(
        IAgentApi api,CancellationToken token)=>api is PostgresAgentApi postgres?
            await postgres.UpdateHeartbeatAsync(token):
            UpdateControlState.FromHeartbeat(await api.HeartbeatAsync(token));
    internal static ApiClient CreateLegacySession(DeviceCredentials credentials)
    {
        // The check runs before any client is constructed, so a Postgres connection never gets a
        // legacy session object.
        if (IsPostgres(credentials))
            throw new InvalidOperationException(
                "This connection requires PostgreSQL device-session support; legacy login/logout and cleanup are not allowed");
        return new ApiClient(credentials.ServerBaseUrl,credentials.Token);
    }
    internal static ISyncActivitySource CreateEngine(
        DeviceCredentials credentials,string storageMode)
    {
        // Validation runs first, so anything reaching the ternary that is not "cloud_only" is
        // known to be "sync".
        RequireStorageMode(credentials,storageMode);
        return storageMode=="cloud_only"?new CloudOnlyEngine(credentials):
            new SyncEngine(credentials);
    }
    internal static void RequireStorageMode(DeviceCredentials credentials,string storageMode)
    {
        // The result is discarded; the call is made only so an unknown backend throws before the
        // storage mode is judged.
        IsPostgres(credentials);
        // Only the exact strings "cloud_only" and "sync" are accepted.
        if(storageMode!="cloud_only"&&storageMode!="sync")
            throw new InvalidDataException(
                "Connection storage mode is incompatible; refusing to reinterpret existing queues");
    }
    internal static bool RequireUpdatePlane(DeviceCredentials credentials,
        ClientUpdateCommand command)
    {
        bool post=IsPostgres(credentials);
        // For command id 42 this yields "/api/v2/client_update.php?command_id=42" on Postgres and
        // "/api/agent/client_update.php?command_id=42" on legacy.
        string expected=(post?"/api/v2/":"/api/agent/")+"client_update.php?command_id="+
            command.CommandId;
        // The comparison is exact, so the download URL must equal this relative path verbatim.
        if(command.DownloadUrl!=expected)
            throw new InvalidDataException(
                "Update command belongs to a different connection backend");
        // Returns true when the command belongs to the Postgres backend.
        return post;
    }
}
internal sealed class ControlDeviceAccessException:HttpRequestException
{
    public ControlDeviceAccessException(HttpStatusCode status):
        base("Control service denied device access"){this.WithStatus(status);}
}
internal interface IAgentApi:IDisposable
{
    Task<HeartbeatResponse> HeartbeatAsync(CancellationToken cancellationToken);
    Task<ManifestResponse> ManifestAsync(long since,CancellationToken cancellationToken);
    Task<UploadResponse> UploadAsync(string localPath,string relativePath,long previousRevision,
        CancellationToken cancellationToken,Action<long,long>? progress=null,string? operationId=null);
    Task<DeleteResponse> QueueDeleteAsync(string relativePath,CancellationToken cancellationToken,
        string? operationId=null,string? expectedSnapshot=null);
    Task<DirectoryResponse> CreateDirectoryAsync(string relativePath,
        CancellationToken cancellationToken,string? operationId=null);
    Task MoveAsync(string oldRelativePath,string newRelativePath,bool replace,
        CancellationToken cancellationToken,string? operationId=null);
    Task DownloadAsync(string relativePath,string destination,CancellationToken cancellationToken,
        Action<long,long>? progress=null);
    /// <summary>
    /// Each transport decides for itself which exceptions mean the device is paused.
    /// </summary>
    bool IsDevicePause(Exception exception);
    Task<MoveResponse> MoveWithReceiptAsync(string oldRelativePath,string newRelativePath,
        bool replace,CancellationToken cancellationToken,string? operationId=null);
    /// <summary>
    /// Unlike MoveWithReceiptAsync, this overload requires both an operation id and an expected
    /// snapshot.
    /// </summary>
    Task<MoveResponse> MoveWithSnapshotAsync(string oldRelativePath,string newRelativePath,
        bool replace,string operationId,string expectedSnapshot,
        CancellationToken cancellationToken);
    Task DownloadVersionAsync(RemoteFile file,string destination,CancellationToken cancellationToken,
        Action<long,long>? progress=null);
    Task<byte[]> ReadRangeAsync(RemoteFile file,long offset,int count,
        CancellationToken cancellationToken);
    Task<byte[]> ReadRangeWithProgressAsync(RemoteFile file,long offset,int count,
        CancellationToken cancellationToken,Action<long,long>? progress);
}
