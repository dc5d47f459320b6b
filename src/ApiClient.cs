/*
 * Talks to the server's legacy control plane for one device. Control calls are POSTs of JSON to
 * origin, plane path, endpoint name and ".php", made with the bearer-token client. Replies are
 * read under a byte limit and checked strictly before they are turned into typed responses. A
 * successful, active heartbeat stores the direct-upload target, the optional read-window transport
 * and the online-read flag under _gate. UploadAsync and ReadRangeAsync read that shared state, so
 * both refuse to work until such a heartbeat has been seen. Responses with status 401, 403 or 423
 * become ControlDeviceAccessException, which IsDevicePause counts as a pause.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CylaVel;

/// <summary>
/// Legacy control-plane client: the /api/agent/ calls with the device's bearer token, the legacy
/// upload control and the legacy object reads.
/// </summary>
internal sealed class ApiClient:IAgentApi {
    /// <summary>
    /// The validated origin without a trailing slash; every URL here is built by appending a path
    /// that starts with '/'.
    /// </summary>
    private readonly string _origin;
    /// <summary>
    /// _control carries the bearer token and _data never does. _gate guards _target, _windows and
    /// _onlineReads, which HeartbeatAsync writes and the upload and read paths read.
    /// </summary>
    private readonly HttpClient _control,_data;private readonly object _gate=new();
    /// <summary>
    /// Null until the first eligible heartbeat, then fixed; a heartbeat naming a different target
    /// throws instead of replacing it.
    /// </summary>
    private DirectUploadTarget? _target;
    /// <summary>
    /// Built at most once, when a heartbeat offers read-window protocol 1; later heartbeats never
    /// replace or drop it.
    /// </summary>
    private ObjectReadWindowTransport? _windows;
    /// <summary>
    /// Cleared at the start of every parsed heartbeat, and set again only by an eligible heartbeat
    /// offering online-read protocol 1.
    /// </summary>
    private bool _onlineReads;
    public ApiClient(string serverBaseUrl,string? token=null) {
        _origin=PostgresChangeTransport.ValidateOrigin(serverBaseUrl).AbsoluteUri.TrimEnd('/');
        // Redirects and cookies are off, so the bearer header goes only to this origin.
        _control=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromMinutes(10)};
        // A null token sends no Authorization header at all.
        if(token!=null)_control.DefaultRequestHeaders.Authorization=new("Bearer",token);
        _control.DefaultRequestHeaders.UserAgent.ParseAdd($"CylaVel/{AppConfig.Version}");
        // Object-store requests never carry the device credential.
        _data=DirectUploadTransport.CreateDataClient();
        _data.DefaultRequestHeaders.UserAgent.ParseAdd($"CylaVel/{AppConfig.Version}");
    }
    /// <summary>
    /// A pause is either a denial raised by ThrowIfDenied or an HTTP error carrying 423 or 503.
    /// Other failures, such as 500 or a timeout, are not pauses.
    /// </summary>
    public bool IsDevicePause(Exception exception)=>exception is ControlDeviceAccessException||
        exception is HttpRequestException{StatusCode:(HttpStatusCode)423 or
            HttpStatusCode.ServiceUnavailable};

    /// <summary>
    /// Replies are capped at 64 KiB and passed through Read, which rejects repeated keys and any
    /// non-object root.
    /// </summary>
    public async Task<EnrollResponse> EnrollAsync(string code,string deviceName,CancellationToken cancellationToken)=>
        Read<EnrollResponse>(await SendAsync("enroll",new{code,device_name=deviceName},65536,cancellationToken));
    public async Task<ReconnectResponse> ReconnectAsync(string deviceId,string deviceName,string code,
        CancellationToken cancellationToken)=>
        Read<ReconnectResponse>(await SendAsync("reconnect",new{device_id=deviceId,device_name=deviceName,code},
            65536,cancellationToken));
    /// <summary>
    /// The reply must hold ok set to true; disconnect runs under the 8-second deadline in
    /// SendAsync.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)=>
        RequireOk(await SendAsync("disconnect",new{},8192,cancellationToken));
    /// <summary>
    /// The first mode of a new device goes to the plane the device uses; the server must echo it.
    /// </summary>
    public async Task ChooseInitialModeAsync(string storageMode,bool postgres,CancellationToken cancellationToken) {
        using JsonDocument reply=JsonDocument.Parse(await SendAsync("storage_mode",new{storage_mode=storageMode},
            8192,cancellationToken,postgres?"/api/v2/":"/api/agent/"));
        // The plane is /api/v2/ when postgres is true, else /api/agent/. A missing property throws
        // KeyNotFoundException, and a mismatched echo throws InvalidDataException.
        if(!reply.RootElement.GetProperty("ok").GetBoolean()
            || reply.RootElement.GetProperty("storage_mode").GetString()!=storageMode)
            throw new InvalidDataException("Storage mode choice was not accepted");
    }
    /// <summary>
    /// Null when the server offers no move to the PostgreSQL control plane.
    /// </summary>
    public async Task<ControlPlaneBridgePreflight.Grant?> RequestControlPlaneBridgeAsync(CancellationToken cancellationToken) {
        using JsonDocument reply=JsonDocument.Parse(await SendAsync("session_bridge",new{},8192,cancellationToken));
        JsonElement root=reply.RootElement;
        // A refusal throws; only a successful reply can offer or decline the bridge.
        if(!root.GetProperty("ok").GetBoolean())throw new InvalidDataException("Control-plane bridge request failed");
        // A missing "offered" counts the same as false.
        if(!root.TryGetProperty("offered",out JsonElement offered) || !offered.GetBoolean())return null;
        // All five fields are required; a missing one throws KeyNotFoundException.
        return new(root.GetProperty("device_id").GetString()!,root.GetProperty("plan_digest").GetString()!,
            root.GetProperty("bootstrap_revision").GetInt64(),root.GetProperty("control_plane").GetString()!,
            root.GetProperty("storage_mode").GetString()!);
    }
    /// <summary>
    /// The shared status sender is given this client's SendAsync, so its post goes to /api/agent/
    /// with this client's limits and deadlines.
    /// </summary>
    public Task ReportClientUpdateAsync(string commandId,string status,int progress,string? error=null,
        CancellationToken cancellationToken=default,UpdateRollbackReport? rollback=null)=>
        PostgresAgentApi.SendClientUpdateStatusAsync((endpoint,payload,limit,token)=>SendAsync(endpoint,payload,limit,token),
            commandId,status,progress,error,cancellationToken,rollback);
    /// <summary>
    /// The URL is the origin plus DownloadUrl, so DownloadUrl must start with '/'. The bearer token
    /// is sent, and the destination must not exist yet because the file is opened with CreateNew.
    /// </summary>
    public async Task DownloadClientUpdateAsync(ClientUpdateCommand command,string destination,
        Action<long,long> progress,CancellationToken cancellationToken) {
        using HttpResponseMessage response=await _control.GetAsync(_origin+command.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        // Denial is checked before the general status check, so 401, 403 and 423 surface as
        // ControlDeviceAccessException.
        ThrowIfDenied(response);
        response.EnsureSuccessStatusCode();
        // An announced length is checked before any byte is written; without one, only the bound
        // inside the loop applies.
        if(response.Content.Headers.ContentLength is long length && length!=command.Size)
            throw new InvalidDataException("Update package size mismatch");
        using Stream input=await response.Content.ReadAsStreamAsync(cancellationToken);
        using FileStream output=new(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,262144,FileOptions.Asynchronous);
        // The 256 KiB buffer matches the FileStream buffer size.
        byte[] buffer=new byte[262144];long done=0;int count;
        // Reports zero first, so the caller learns the total before any data arrives.
        progress(0,command.Size);
        while((count=await input.ReadAsync(buffer,cancellationToken))!=0) {
            // A package longer than announced is refused before it can fill the disk.
            if(done+count>command.Size)throw new InvalidDataException("Update package size mismatch");
            await output.WriteAsync(buffer.AsMemory(0,count),cancellationToken);
            done+=count;progress(done,command.Size);
        }
        // FlushAsync empties the stream buffer; Flush(true) also asks the system to write the file
        // to disk before returning.
        await output.FlushAsync(cancellationToken);output.Flush(true);
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(CancellationToken cancellationToken) {
        using JsonDocument document=JsonDocument.Parse(await SendAsync("heartbeat",
            RuntimeExecutableIdentity.HeartbeatPayload(),65536,cancellationToken));
        JsonElement root=document.RootElement;
        // Deserialization would silently default missing fields (a missing quota would read as 0),
        // so these keys must be present.
        foreach(string name in new[]{"ok","status","storage_mode","quota_bytes","used_bytes"})
            if(!root.TryGetProperty(name,out _))throw new InvalidDataException("Incomplete heartbeat");
        HeartbeatResponse heartbeat=root.Deserialize<HeartbeatResponse>()??throw new InvalidDataException("Missing heartbeat");
        // Either counter below zero rejects the whole heartbeat before any shared state changes.
        if(heartbeat.QuotaBytes<0 || heartbeat.UsedBytes<0)throw new InvalidDataException("Invalid heartbeat counters");
        lock(_gate) {
            _onlineReads=false;
            // An ineligible heartbeat keeps the existing target and windows, but online reads stay
            // off until a later eligible one.
            if(!heartbeat.Ok || heartbeat.Status!="active" || heartbeat.DirectUploadProtocol!=1)return heartbeat;
            // A connection stays bound to the storage target of its first eligible heartbeat.
            DirectUploadTarget next=DirectUploadTarget.Parse(heartbeat.ObjectEndpoint,heartbeat.ObjectBucket,
                new Uri(_origin),root.TryGetProperty("object_namespace",out JsonElement ns)?ns.GetString()??"":"");
            // This throw leaves _onlineReads false, so online reads stop until a heartbeat names
            // the bound target again.
            if(_target!=null && _target!=next)throw new InvalidDataException("Storage binding changed within connection");
            _target=next;
            // The window size passes through NormalizeWindowBytes, and the windows are bound to
            // the target of this heartbeat.
            if(heartbeat.DirectReadWindowProtocol==1)
                _windows??=new(_control,_data,_origin,next,false,
                    ObjectReadWindowTransport.NormalizeWindowBytes(heartbeat.DirectReadWindowBytes));
            _onlineReads=heartbeat.OnlineReadProtocol==1;
        }
        return heartbeat;
    }
    /// <summary>
    /// since 0 asks for the whole namespace, which is then a complete snapshot.
    /// </summary>
    public async Task<ManifestResponse> ManifestAsync(long since,CancellationToken cancellationToken) {
        using HttpResponseMessage response=await _control.GetAsync(_origin+$"/api/agent/manifest.php?since={since}",
            HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        // The manifest may be up to 32 MiB.
        ManifestResponse manifest=Read<ManifestResponse>(await ReadAsync(response,32*1024*1024,cancellationToken));
        // The revision may not go backwards: since 40 with a reply at revision 39 throws.
        if(!manifest.Ok || manifest.Revision<since)throw new InvalidDataException("Manifest failed");
        manifest.CompleteNamespace=since==0;
        return manifest;
    }
    public Task<UploadResponse> UploadAsync(string localPath,string relativePath,long previousRevision,
        CancellationToken cancellationToken,Action<long,long>? progress=null,string? operationId=null) {
        DirectUploadTarget target;
        // The target is read under the lock; before an eligible heartbeat this throws IOException.
        lock(_gate)target=_target??throw new IOException("Direct upload is not enabled for this device");
        return DirectUploadTransport.UploadAsync(_control,_data,_origin,target,localPath,relativePath,
            previousRevision,operationId!,cancellationToken,progress);
    }
    public async Task<DeleteResponse> QueueDeleteAsync(string relativePath,CancellationToken cancellationToken,
        string? operationId=null,string? expectedSnapshot=null)=>
        ParseDeleteResponse(await SendAsync("delete",new{relative_path=relativePath,operation_id=operationId,
            expected_snapshot=expectedSnapshot},65536,cancellationToken));
    /// <summary>
    /// The reply to mkdir gets the same strict object check as every other typed response.
    /// </summary>
    public async Task<DirectoryResponse> CreateDirectoryAsync(string relativePath,CancellationToken cancellationToken,
        string? operationId=null)=>
        Read<DirectoryResponse>(await SendAsync("mkdir",new{relative_path=relativePath,operation_id=operationId},
            65536,cancellationToken));
    /// <summary>
    /// The receipt is discarded, but it is still validated by ParseMoveResponse.
    /// </summary>
    public Task MoveAsync(string oldRelativePath,string newRelativePath,bool replace,
        CancellationToken cancellationToken,string? operationId=null)=>
        MoveWithReceiptAsync(oldRelativePath,newRelativePath,replace,cancellationToken,operationId);
    /// <summary>
    /// Move replies may be up to 8 MiB. No snapshot is expected, so null goes to the receipt
    /// validation.
    /// </summary>
    public async Task<MoveResponse> MoveWithReceiptAsync(string oldRelativePath,string newRelativePath,
        bool replace,CancellationToken cancellationToken,string? operationId=null)=>
        ParseMoveResponse(await SendAsync("move",new{old_relative_path=oldRelativePath,
            new_relative_path=newRelativePath,replace,operation_id=operationId},8*1024*1024,cancellationToken),
            oldRelativePath,newRelativePath,null);
    /// <summary>
    /// The legacy plane takes no snapshot: the expected snapshot is ignored and the move falls
    /// back to the receipt call.
    /// </summary>
    public Task<MoveResponse> MoveWithSnapshotAsync(string oldRelativePath,string newRelativePath,
        bool replace,string operationId,string expectedSnapshot,
        CancellationToken cancellationToken)=>
        MoveWithReceiptAsync(oldRelativePath,newRelativePath,replace,cancellationToken,operationId);
    /// <summary>
    /// EscapeDataString also encodes '/', so "a/b.txt" is sent as "a%2Fb.txt". The destination must
    /// not exist yet.
    /// </summary>
    public async Task DownloadAsync(string relativePath,string destination,CancellationToken cancellationToken,
        Action<long,long>? progress=null) {
        using HttpResponseMessage response=await _control.GetAsync(
            _origin+"/api/files/download?path="+Uri.EscapeDataString(relativePath),
            HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        ThrowIfDenied(response);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length the total is -1, and progress receives -1 as its total.
        long total=response.Content.Headers.ContentLength??-1,done=0;int count;
        using Stream input=await response.Content.ReadAsStreamAsync(cancellationToken);
        using FileStream output=new(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,262144,FileOptions.Asynchronous);
        byte[] buffer=new byte[262144];
        while((count=await input.ReadAsync(buffer,cancellationToken))!=0) {
            await output.WriteAsync(buffer.AsMemory(0,count),cancellationToken);
            done+=count;progress?.Invoke(done,total);
        }
        // A body shorter than an announced length throws; without a length there is nothing to
        // compare.
        if(total>=0 && done!=total)throw new IOException("Download ended early");
        await output.FlushAsync(cancellationToken);output.Flush(true);
    }
    /// <summary>
    /// Only the path is sent, so the file the server serves at that path is downloaded.
    /// </summary>
    public Task DownloadVersionAsync(RemoteFile file,string destination,CancellationToken cancellationToken,
        Action<long,long>? progress=null)=>
        DownloadAsync(file.Path,destination,cancellationToken,progress);
    /// <summary>
    /// Legacy online reads use read windows where the heartbeat enables them, else one ticket per
    /// 256 KiB chunk.
    /// </summary>
    public Task<byte[]> ReadRangeAsync(RemoteFile file,long offset,int count,
        CancellationToken cancellationToken) {
        ObjectReadWindowTransport? windows;bool online;
        // Both values are copied under the lock so that one call acts on a consistent pair.
        lock(_gate){windows=_windows;online=_onlineReads;}
        // Online reads require the flag from the latest heartbeat, even when read windows already
        // exist.
        if(!online)throw new NotSupportedException("The server transport does not support online reads");
        return windows!=null
            ?windows.ReadRangeAsync(file,offset,count,null,cancellationToken)
            :ObjectReadTransport.ReadAsync(_control,_data,_origin,file,offset,count,cancellationToken);
    }
    public async Task<byte[]> ReadRangeWithProgressAsync(RemoteFile file,long offset,int count,
        CancellationToken cancellationToken,Action<long,long>? progress)
    {
        // Only the starting zero is reported here; completion is not reported.
        progress?.Invoke(0,count);
        return await ReadRangeAsync(file,offset,count,cancellationToken);
    }

    /// <summary>
    /// A delete receipt must be a JSON object without repeated keys that states ok and queued;
    /// persisted receipts are read back through the same rules.
    /// </summary>
    public static DeleteResponse ParseDeleteResponse(string json) {
        using JsonDocument document=JsonDocument.Parse(json);
        // Repeated keys are rejected before the shape checks.
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        JsonElement root=document.RootElement;
        // Both fields must be JSON booleans: "ok":1 or "queued":"true" is refused.
        if(root.ValueKind!=JsonValueKind.Object
            || !root.TryGetProperty("ok",out JsonElement ok) || ok.ValueKind is not(JsonValueKind.True or JsonValueKind.False)
            || !root.TryGetProperty("queued",out JsonElement queued) || queued.ValueKind is not(JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("Incomplete deletion receipt");
        return root.Deserialize<DeleteResponse>()??throw new InvalidDataException("Missing deletion receipt");
    }
    /// <summary>
    /// A move receipt is held to the rules a persisted sync move receipt is held to.
    /// </summary>
    public static MoveResponse ParseMoveResponse(string json,string oldRelativePath,string newRelativePath,
        string? expectedSnapshot) {
        // Read rejects repeated keys and non-object roots. The receipt is then checked as the
        // receipt of a committed move between the two paths.
        MoveResponse receipt=Read<MoveResponse>(json);
        SyncMoveOutbox.Validate(new PendingSyncMove{OldPath=oldRelativePath,NewPath=newRelativePath,
            ExpectedSnapshot=expectedSnapshot,Committed=true,Receipt=receipt});
        return receipt;
    }

    /// <summary>
    /// The shared parser for typed responses: no repeated keys, an object root and a non-null
    /// result.
    /// </summary>
    private static T Read<T>(string json) {
        using JsonDocument document=JsonDocument.Parse(json);
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        if(document.RootElement.ValueKind!=JsonValueKind.Object)throw new InvalidDataException("Control response is not an object");
        return document.RootElement.Deserialize<T>()??throw new InvalidDataException("Missing control response");
    }
    /// <summary>
    /// There is no duplicate-key check here. "ok" must exist and be a boolean, or GetProperty or
    /// GetBoolean throws.
    /// </summary>
    private static void RequireOk(string json) {
        using JsonDocument document=JsonDocument.Parse(json);
        if(!document.RootElement.GetProperty("ok").GetBoolean())throw new InvalidDataException("Control request refused");
    }
    private static void ThrowIfDenied(HttpResponseMessage response) {
        // 423 has no named member in HttpStatusCode, so it is cast from its number.
        if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or (HttpStatusCode)423)
            throw new ControlDeviceAccessException(response.StatusCode);
    }
    /// <summary>
    /// For example, "heartbeat" on the default plane posts to origin/api/agent/heartbeat.php.
    /// </summary>
    private async Task<string> SendAsync(string endpoint,object payload,int limit,CancellationToken cancellationToken,
        string plane="/api/agent/") {
        using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Short calls get 8 seconds and the rest 30, both linked to the caller's token. The
        // client's 10-minute timeout still applies, and the deadline also covers reading the body.
        deadline.CancelAfter(TimeSpan.FromSeconds(endpoint is "heartbeat" or "client_update_status" or "disconnect" ? 8 : 30));
        using HttpRequestMessage request=new(HttpMethod.Post,_origin+plane+endpoint+".php");
        request.Content=JsonContent.Create(payload);
        using HttpResponseMessage response=await _control.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
        return await ReadAsync(response,limit,deadline.Token);
    }
    /// <summary>
    /// Shared by SendAsync and ManifestAsync.
    /// </summary>
    private static async Task<string> ReadAsync(HttpResponseMessage response,int limit,CancellationToken cancellationToken) {
        // Denial comes first, so it is never reported as a plain HTTP failure.
        ThrowIfDenied(response);
        // The status is attached so that IsDevicePause can recognise 423 and 503.
        if(!response.IsSuccessStatusCode)
            throw new HttpRequestException("Control request failed",null).WithStatus(response.StatusCode);
        // The body is read through the shared reader under the given byte limit.
        return await PostgresAgentApi.ReadControlObjectAsync(response,limit,cancellationToken);
    }
    /// <summary>
    /// Windows are cleared under the gate before both HTTP clients are disposed; the client cannot
    /// be used after this.
    /// </summary>
    public void Dispose() { lock(_gate)_windows?.Clear();_control.Dispose();_data.Dispose(); }
}
