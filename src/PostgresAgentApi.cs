/*
 * Talks to a v2 control server over HTTPS with a bearer-token client, while file bytes travel
 * through a separate data client that carries no Authorization header. HeartbeatAsync is the gate.
 * Only an active heartbeat that reports every required protocol flag binds the storage target and
 * the read-window transport and sets the ready flag. RequireReady checks that flag before uploads,
 * namespace changes, reads and rebase pages. A 401, 403 or 423 reply seen here, a failed or
 * ineligible heartbeat, or Dispose clears the flag and the read transport until the next eligible
 * heartbeat. Once bound, the target cannot change for the life of the instance, and control
 * replies are size-capped and must be one JSON object.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CylaVel;

/// <summary>Dual V2 PostgreSQL client: HTTPS controls with direct S3 bytes.</summary>
internal sealed class PostgresAgentApi:IAgentApi,IDisposable,IOrderedNamespaceRebaseSource,IOrderedChangeSource {
    /// <summary>
    /// _origin is the validated base URI with any trailing slash removed, so endpoint paths can be
    /// appended as "/api/v2/...".
    /// </summary>
    private readonly string _origin;private readonly PostgresDriveBinding _driveBinding;
    /// <summary>
    /// _control carries the bearer token and does all control calls, while _data only moves object
    /// bytes. _gate guards _target, _reads and _ready wherever they are set or checked.
    /// </summary>
    private readonly HttpClient _control,_data;private readonly object _gate=new();
    /// <summary>
    /// Bound by the first eligible heartbeat and kept after revocation, so a later heartbeat must
    /// present an equal target or it throws.
    /// </summary>
    private DirectUploadTarget? _target;
    /// <summary>
    /// Created once by ??= and never replaced. Revocation only clears it, so its window size comes
    /// from the first eligible heartbeat.
    /// </summary>
    private ObjectReadWindowTransport? _reads;
    /// <summary>
    /// 1 only between an eligible heartbeat and the next revocation. RequireReady reads it under
    /// _gate.
    /// </summary>
    private int _ready;
    /// <summary>
    /// Only ControlDeviceAccessException counts, and that is thrown on 401, 403 or 423 control
    /// replies.
    /// </summary>
    public bool IsDevicePause(Exception exception)=>exception is ControlDeviceAccessException;
    internal Task DownloadClientUpdateAsync(OwnedUpdateDownload session,
        Action<long,long> progress,CancellationToken token) {
        // Exact string comparison after trimming one kind of trailing slash, so a differing
        // scheme, host case or port in the journal is rejected.
        if(session.Origin.TrimEnd('/')!=_origin)
            throw new InvalidDataException("Update journal origin does not match authenticated API");
        // The download goes through the control client, so the request carries the bearer token
        // and the no-redirect handler.
        return session.DownloadAsync(_control,progress,token);
    }
    /// <summary>
    /// Routes through the private SendAsync, so the 8-second deadline for client_update_status
    /// applies.
    /// </summary>
    internal Task ReportClientUpdateAsync(string command,string status,int progress,
        string? error=null,CancellationToken cancellationToken=default,UpdateRollbackReport? rollback=null)=>
        SendClientUpdateStatusAsync(SendAsync,command,status,progress,error,cancellationToken,rollback);
    /// <summary>
    /// The update status report as each control plane sends it through its own call.
    /// </summary>
    internal static async Task SendClientUpdateStatusAsync(Func<string,object,int,CancellationToken,Task<string>> send,
        string command,string status,int progress,string? error,CancellationToken cancellationToken,UpdateRollbackReport? rollback) {
        // The rollback key is sent only when a rollback report exists, and a null error is sent as
        // an empty string.
        object payload=rollback==null?
            new{command,status,progress,error=error??""}:
            new{command,status,progress,error=error??"",rollback};
        using JsonDocument response=JsonDocument.Parse(await send("client_update_status",
            payload,8192,cancellationToken));
        // A missing or non-boolean "ok" throws from GetProperty or GetBoolean rather than reading
        // as false.
        if(!response.RootElement.GetProperty("ok").GetBoolean())
            throw new InvalidDataException("Update status acknowledgement failed");
        // Only the "applying" status also needs "accepted": true. Other statuses succeed on ok
        // alone.
        if(status=="applying" && (!response.RootElement.TryGetProperty("accepted",out JsonElement accepted)
            || !accepted.GetBoolean()))
            throw new InvalidDataException("Server did not accept this update apply attempt");
    }
    internal async Task ConfirmControlPlaneBridgeAsync(string planDigest,CancellationToken token) {
        // Exactly 64 lowercase hex characters are accepted, so an uppercase digest is rejected
        // before any request is sent.
        if(planDigest.Length!=64 || planDigest.Any(c=>!(c is >='0' and <='9' or >='a' and <='f')))
            throw new InvalidDataException("Invalid control-plane bridge digest");
        using JsonDocument response=JsonDocument.Parse(await SendAsync("session_bridge_confirm",
            new{plan_digest=planDigest,protocol="postgres",protocol_version=5},8192,token));
        // Success needs ok and confirmed both true and the server echoing the same digest. A
        // missing field fails through TryGetProperty instead of throwing KeyNotFoundException.
        if(!response.RootElement.TryGetProperty("ok",out JsonElement ok) || !ok.GetBoolean()
            || !response.RootElement.TryGetProperty("confirmed",out JsonElement confirmed)
            || !confirmed.GetBoolean()
            || !response.RootElement.TryGetProperty("plan_digest",out JsonElement echo)
            || echo.GetString()!=planDigest)
            throw new InvalidDataException("Control-plane bridge confirmation was not acknowledged");
    }
    /// <summary>
    /// Non-PostgreSQL credentials throw inside CredentialDriveId before the main constructor runs.
    /// </summary>
    public PostgresAgentApi(DeviceCredentials credentials):this(credentials.ServerBaseUrl,credentials.Token,
        CredentialDriveId(credentials)) { }
    private static string CredentialDriveId(DeviceCredentials credentials)=>
        AgentConnection.IsPostgres(credentials)
        ?credentials.DriveId
        :throw new InvalidDataException("PostgreSQL credentials required");
    public PostgresAgentApi(string origin,string token,string driveId="",
        HttpMessageHandler? controlHandler=null) {
        _driveBinding=new(driveId);_origin=PostgresChangeTransport.ValidateOrigin(origin).AbsoluteUri.TrimEnd('/');
        // A custom handler is allowed only when the normalized origin is a loopback address.
        if(controlHandler!=null && !new Uri(_origin).IsLoopback)
            throw new InvalidOperationException("Injected control handlers require loopback fixtures");
        if(string.IsNullOrWhiteSpace(token))throw new ArgumentException("Device token required");
        // The default handler refuses redirects and cookies. The 10-minute timeout is only an
        // outer bound, because SendAsync adds 8- or 30-second deadlines per call.
        _control = new(controlHandler ?? new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false
        }) { Timeout = TimeSpan.FromMinutes(10) };
        _control.DefaultRequestHeaders.Authorization=new("Bearer",token);
        _control.DefaultRequestHeaders.UserAgent.ParseAdd($"CylaVel/{AppConfig.Version}");
        // The data client gets a user agent here but no Authorization header.
        _data=DirectUploadTransport.CreateDataClient();
        _data.DefaultRequestHeaders.UserAgent.ParseAdd($"CylaVel/{AppConfig.Version}");
    }
    internal void SetFixtureDataIdentity() {
        // Like the injected-handler check, this only works against a loopback origin.
        if(!new Uri(_origin).IsLoopback)throw new InvalidOperationException("Not a loopback fixture");
        _data.DefaultRequestHeaders.UserAgent.Clear();
        _data.DefaultRequestHeaders.UserAgent.ParseAdd("Veltemex-Pg-Data-Fixture");
    }
    /// <summary>
    /// Checks the same drive and namespace binding as HeartbeatAsync but never sets the ready flag.
    /// It can only revoke access, or leave it unchanged.
    /// </summary>
    internal async Task<UpdateControlState> UpdateHeartbeatAsync(CancellationToken cancellationToken) {
        try {
            using JsonDocument document=JsonDocument.Parse(await SendAsync("heartbeat",
                RuntimeExecutableIdentity.HeartbeatPayload(),65536,cancellationToken));
            ValidateHeartbeatBinding(document.RootElement);
            UpdateControlState parsed=UpdateControlState.ParsePostgres(document.RootElement);
            // A control_only_protocol key, a non-ok reply or any status other than "active"
            // revokes access, yet the parsed state is still returned.
            if(document.RootElement.TryGetProperty("control_only_protocol",out _)
                || !parsed.Ok || parsed.Status!="active")RevokeCachedAccess();
            return parsed;
        } catch {
            // Any failure, including parse and binding errors, revokes access before rethrowing.
            RevokeCachedAccess(); throw;
        }
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(CancellationToken cancellationToken) {
        try {
            using JsonDocument document=JsonDocument.Parse(await SendAsync("heartbeat",
                RuntimeExecutableIdentity.HeartbeatPayload(),65536,cancellationToken));
            JsonElement root=document.RootElement;ValidateHeartbeatBinding(root);
            // Presence is checked before deserializing, because a missing key would otherwise
            // deserialize to a default value such as 0 or false.
            foreach(string name in new[]{"ok","status","storage_mode","revision","quota_bytes","used_bytes"})
                if(!root.TryGetProperty(name,out _))throw new InvalidDataException("Incomplete heartbeat");
            HeartbeatResponse heartbeat=JsonSerializer.Deserialize<HeartbeatResponse>(root)
                ??throw new InvalidDataException("Missing heartbeat");
            // Negative counters are rejected outright, while zero is allowed.
            if(heartbeat.Revision<0 || heartbeat.QuotaBytes<0 || heartbeat.UsedBytes<0)
                throw new InvalidDataException("Invalid heartbeat counters");
            // An inactive device revokes access but returns normally, so the caller still sees the
            // status.
            if(!heartbeat.Ok || heartbeat.Status!="active") { RevokeCachedAccess();return heartbeat; }
            // Eligibility needs all of these: storage mode cloud_only, or sync with sync_protocol
            // 1; no pending mode selection; client_preview_protocol, online read, direct upload
            // and read-window protocols all equal to 1; and capabilities reporting metadata_events
            // 1 and namespace 1. A missing capability key throws, and the catch then revokes.
            bool cloudEligible=(heartbeat.StorageMode=="cloud_only"
                || (heartbeat.StorageMode=="sync"
                    && root.TryGetProperty("sync_protocol",out JsonElement dualProtocol)
                    && dualProtocol.GetInt32()==1))
                && !heartbeat.ModeSelectionRequired
                && root.TryGetProperty("client_preview_protocol",out JsonElement preview)
                && preview.GetInt32()==1 && heartbeat.OnlineReadProtocol==1
                && heartbeat.DirectUploadProtocol==1 && heartbeat.DirectReadWindowProtocol==1
                && root.TryGetProperty("capabilities",out JsonElement capabilities)
                && capabilities.GetProperty("metadata_events").GetInt32()==1
                && capabilities.GetProperty("namespace").GetInt32()==1;
            if(!cloudEligible) {
                // Fail closed and never let stale remote data cross a mode boundary. The
                // app's non-fatal heartbeat path will report that cloud mode is inactive.
                RevokeCachedAccess();
                // Zeroing the online-read protocol on the returned object tells callers that
                // online reads are off for this heartbeat.
                heartbeat.OnlineReadProtocol=0;
                return heartbeat;
            }
            // Here the drive binding is validated with true, whereas ValidateHeartbeatBinding
            // passes false.
            _driveBinding.Validate(root,true);
            // An absent object_namespace means an empty namespace, while one present as JSON null
            // throws.
            string objectNamespace=root.TryGetProperty("object_namespace",out JsonElement namespaceValue)
                ?namespaceValue.GetString()??throw new InvalidDataException("Missing object namespace")
                :"";
            DirectUploadTarget next=DirectUploadTarget.Parse(heartbeat.ObjectEndpoint,heartbeat.ObjectBucket,
                new Uri(_origin),objectNamespace);
            lock(_gate) {
                // A target unequal to the one already bound throws, and the catch then revokes
                // access, so one instance never switches storage.
                if(_target!=null && _target!=next)throw new InvalidDataException("Storage binding changed within connection");
                _target=next;
                // Reads may only consume control-plane-issued ingress tickets. The data
                // client has no control-bearer handler or control authority at all.
                _reads??=new(_control,_data,_origin,next,true,
                    ObjectReadWindowTransport.NormalizeWindowBytes(heartbeat.DirectReadWindowBytes));
                // Ready is set last, inside the lock and after _target and _reads exist, so
                // RequireReady can never see ready with a missing target.
                Volatile.Write(ref _ready,1);
            }
            return heartbeat;
        } catch {
            RevokeCachedAccess(); throw;
        }
    }

    /// <summary>
    /// This fetch skips RequireReady and relies on the control client alone.
    /// </summary>
    public async Task<ChangePage> FetchAsync(
        ChangeCursor cursor,
        long? through,
        int limit,
        CancellationToken cancellationToken)=>
            await PostgresChangeTransport.FetchAsync(
                _control,
                _origin,
                cursor,
                through,
                limit,
                cancellationToken);

    public async Task<NamespaceRebasePage> FetchRebaseAsync(string sessionId,long after,
        int limit,CancellationToken cancellationToken) {
        RequireReady();
        // The session id must be a hyphenated GUID ("D" format), after must be at least 0, and
        // limit must be between 1 and 1000.
        if(!Guid.TryParseExact(sessionId,"D",out _) || after<0 || limit is<1 or>1000)
            throw new InvalidDataException("Invalid namespace rebase request");
        Uri uri=new(_origin+$"/api/v2/namespace_rebase.php?id={Uri.EscapeDataString(sessionId)}&after={after}&limit={limit}");
        using HttpRequestMessage request=new(HttpMethod.Get,uri);
        using HttpResponseMessage response=await _control.SendAsync(
            request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
        // The response's request URI must equal the one sent. A handler that followed a redirect
        // would change it.
        if(response.RequestMessage?.RequestUri!=uri)
            throw new InvalidDataException("Namespace rebase response redirected");
        // 401, 403 and 423 revoke cached access and surface as a device-access pause.
        if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or
            System.Net.HttpStatusCode.Forbidden or (System.Net.HttpStatusCode)423) {
            RevokeCachedAccess();
            throw new ControlDeviceAccessException(response.StatusCode);
        }
        response.EnsureSuccessStatusCode();
        // The 4 MiB page cap is checked against Content-Length first, then again while streaming,
        // because the header can be absent.
        const int MaximumPageBytes=4*1024*1024;
        if(response.Content.Headers.ContentLength>MaximumPageBytes)
            throw new InvalidDataException("Namespace rebase page too large");
        using Stream input=await response.Content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream output=new();
        byte[] buffer=new byte[16*1024];int count;
        while((count=await input.ReadAsync(buffer,cancellationToken))!=0) {
            // For example, with 4 MiB minus 10 KiB already buffered, the next 16 KiB read pushes
            // the total past the cap and throws.
            if(output.Length+count>MaximumPageBytes)
                throw new InvalidDataException("Namespace rebase page too large");
            output.Write(buffer,0,count);
        }
        // The request parameters are passed along so the parsed page can be checked against the
        // session, cursor and limit that were asked for.
        return PostgresChangeTransport.ParseRebasePage(output.ToArray(),sessionId,after,limit);
    }

    /// <summary>
    /// The manifest is assembled by PostgresSyncManifest through this instance's own calls.
    /// </summary>
    public Task<ManifestResponse> ManifestAsync(long since,CancellationToken cancellationToken)=>
        PostgresSyncManifest.ReadAsync(this,since,cancellationToken,250);

    public async Task<UploadResponse> UploadAsync(string localPath,string relativePath,long previousRevision,
        CancellationToken cancellationToken,Action<long,long>? progress=null,string? operationId=null) {
        // The target is captured once under the lock, and the upload uses that captured target.
        DirectUploadTarget target=RequireReady();
        try {
            return await DirectUploadTransport.UploadAsync(_control,_data,_origin,target,localPath,
                relativePath,previousRevision,operationId,cancellationToken,progress,true);
        } catch(ControlDeviceAccessException) {
            // Only device-access failures from the transport revoke access. Other errors propagate
            // with the ready flag intact.
            RevokeCachedAccess();
            throw;
        }
    }
    public async Task<DirectoryResponse> CreateDirectoryAsync(string relativePath,
        CancellationToken cancellationToken,string? operationId=null) {
        RequireReady();
        // Mutating namespace calls all require a 32-character lowercase hex operation id, even
        // though the parameter is optional.
        ValidateOperation(operationId);
        DirectoryResponse response=JsonSerializer.Deserialize<DirectoryResponse>(await SendAsync("namespace",
            new{action="mkdir",relative_path=relativePath,operation_id=operationId},65536,
            cancellationToken))??throw new InvalidDataException("Missing directory receipt");
        // The receipt must be ok, state whether the directory was created, show a revision above
        // 0, and name the same path ignoring case.
        if(!response.Ok || response.Created is null || response.Directory is not{Revision:>0} ||
            !string.Equals(response.Directory.Path,relativePath,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Incomplete directory receipt");
        return response;
    }
    public async Task<DeleteResponse> QueueDeleteAsync(string relativePath,
        CancellationToken cancellationToken,string? operationId=null,string? expectedSnapshot=null) {
        RequireReady();
        ValidateOperation(operationId);
        // Although the parameter is optional, a null or malformed snapshot is rejected before any
        // request.
        if(expectedSnapshot is null || !DeleteSnapshot.IsValid(expectedSnapshot))
            throw new InvalidDataException("Observed deletion snapshot required");
        DeleteResponse response=ApiClient.ParseDeleteResponse(await SendAsync("namespace",
            new{action="delete",relative_path=relativePath,operation_id=operationId,
                expected_snapshot=expectedSnapshot},
            65536,cancellationToken));
        // The receipt must not be queued, must echo the operation id and snapshot, must state both
        // applied and preserved, and must not claim both.
        if(!response.Ok || response.Queued || response.OperationId!=operationId ||
            response.ExpectedSnapshot!=expectedSnapshot || response.Applied is null || response.Preserved is null ||
            (response.Applied==true && response.Preserved==true))
            throw new InvalidDataException("Deletion receipt does not match observed operation");
        // Neither applied nor preserved means the entry was already absent. A null message is
        // normalized to "already_absent", and any other message throws.
        if(response.Applied==false && response.Preserved==false) {
            if(response.Message!=null && response.Message!="already_absent")
                throw new InvalidDataException("Unknown absent deletion disposition");
            response.Message="already_absent";
        }
        return response;
    }

    /// <summary>
    /// Plain moves always throw, so callers must use MoveWithSnapshotAsync.
    /// </summary>
    public Task MoveAsync(string oldRelativePath,string newRelativePath,bool replace,
        CancellationToken cancellationToken,string? operationId=null)=>
        throw new NotSupportedException("Observed move snapshot required");

    public Task<MoveResponse> MoveWithReceiptAsync(string oldRelativePath,
        string newRelativePath,bool replace,CancellationToken cancellationToken,
        string? operationId=null)=>
            throw new NotSupportedException("Observed move snapshot required");
    /// <summary>
    /// The move reply may be up to 8 MiB, unlike the 64 KiB cap on the other namespace calls. It is
    /// parsed against both paths and the snapshot.
    /// </summary>
    public async Task<MoveResponse> MoveWithSnapshotAsync(string oldRelativePath,string newRelativePath,
        bool replace,string operationId,string expectedSnapshot,CancellationToken cancellationToken) {
        RequireReady();
        ValidateOperation(operationId);
        if(!DeleteSnapshot.IsValid(expectedSnapshot))
            throw new InvalidDataException("Observed move snapshot required");
        return ApiClient.ParseMoveResponse(await SendAsync("namespace",new
        {
            action="move",old_relative_path=oldRelativePath,
            new_relative_path=newRelativePath,replace,operation_id=operationId,
            expected_snapshot=expectedSnapshot
        },8*1024*1024,cancellationToken),oldRelativePath,newRelativePath,expectedSnapshot);
    }
    /// <summary>
    /// Path-only downloads always throw, and hydration goes through DownloadVersionAsync with a
    /// full file generation.
    /// </summary>
    public Task DownloadAsync(string relativePath,string destination,CancellationToken cancellationToken,Action<long,long>? progress=null)=>
        throw new NotSupportedException("Generation-bound hydration is required");
    public Task<byte[]> ReadRangeAsync(RemoteFile file,long offset,int count,CancellationToken cancellationToken)=>ReadRangeWithProgressAsync(file,offset,count,cancellationToken,null);
    public async Task<byte[]> ReadRangeWithProgressAsync(RemoteFile file,long offset,int count,
        CancellationToken cancellationToken,Action<long,long>? progress) {
        RequireReady();
        // _reads is non-null here because _ready only becomes 1 after it is assigned. Progress is
        // clamped to Size-1, so a read never reports completion: size 1000, offset 900 and r 200
        // give min(1100, 999) = 999.
        return await _reads!.ReadRangeAsync(file,offset,count,r=>progress?.Invoke(
            Math.Min(offset+r,Math.Max(0,file.Size-1)),file.Size),cancellationToken);
    }
    public async Task DownloadVersionAsync(RemoteFile file,string destination,CancellationToken cancellationToken,
        Action<long,long>? progress=null) {
        RequireReady();
        // A hydratable generation needs a non-negative size, a positive revision, a path, and a
        // 64-character hex SHA-256 in either case.
        if(file.Size<0 || file.Revision<=0 || string.IsNullOrWhiteSpace(file.Path) ||
            file.Sha256==null || file.Sha256.Length!=64 || file.Sha256.Any(c=>!Uri.IsHexDigit(c)))
            throw new InvalidDataException("A complete file generation is required for hydration");
        // FileMode.CreateNew below makes hydration fail if the destination already exists.
        const int Chunk=256*1024;
        using FileStream output=new(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,262144,FileOptions.Asynchronous);
        using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long offset=0;
        progress?.Invoke(0,file.Size);
        // For a zero-length generation the loop never runs, so this single read is the only
        // request made. Its bytes are discarded, and the empty file is still checked against the
        // hash.
        if(file.Size==0)await ReadRangeAsync(file,0,Chunk,cancellationToken);
        while(offset<file.Size) {
            byte[] bytes=await ReadRangeWithProgressAsync(file,offset,Chunk,cancellationToken,
                (received,_)=>progress?.Invoke(Math.Min(offset+received,Math.Max(0,file.Size-1)),file.Size));
            // An empty window would never advance the offset, and an overlong one would overrun
            // the size. For example, with size 300 KiB, the read at offset 256 KiB may return at
            // most 44 KiB.
            if(bytes.Length==0 || bytes.Length>file.Size-offset)
                throw new IOException("Invalid hydration window length");
            await output.WriteAsync(bytes,cancellationToken);
            hash.AppendData(bytes);
            offset+=bytes.Length;
            // Progress stays below Size until the hash matches, so only the final call below
            // reports completion.
            progress?.Invoke(Math.Min(offset,Math.Max(0,file.Size-1)),file.Size);
        }
        // Hash text is compared ignoring case, so stored digests in either case match
        // Convert.ToHexString's uppercase output.
        if(!string.Equals(Convert.ToHexString(hash.GetHashAndReset()),file.Sha256,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Hydrated file checksum differs");
        // Data is flushed through to disk only after the checksum matched, and then full progress
        // is reported.
        await output.FlushAsync(cancellationToken);output.Flush(true);
        progress?.Invoke(file.Size,file.Size);
    }

    /// <summary>
    /// The linked source cancels on either the caller's token or the per-endpoint deadline.
    /// </summary>
    private async Task<string> SendAsync(string endpoint,object payload,int limit,CancellationToken cancellationToken) {
        using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Heartbeat and update-status are foreground/control messages. Keep their
        // socket deadline inside the platform's short watchdog interval even if
        // name resolution hangs; otherwise the whole state machine can stop certifying.
        deadline.CancelAfter(TimeSpan.FromSeconds(endpoint is "heartbeat" or "client_update_status" ? 8 : 30));
        using HttpRequestMessage request=new(HttpMethod.Post,_origin+"/api/v2/"+endpoint+".php");
        // Every control call is a JSON POST to "/api/v2/{endpoint}.php" under the normalized
        // origin.
        request.Content=JsonContent.Create(payload);
        using HttpResponseMessage response=await _control.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead,deadline.Token);
        // Status checks happen before the body is read, so access problems revoke access even when
        // the body is large or invalid.
        if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or
            System.Net.HttpStatusCode.Forbidden or (System.Net.HttpStatusCode)423) {
            RevokeCachedAccess();
            throw new ControlDeviceAccessException(response.StatusCode);
        }
        response.EnsureSuccessStatusCode();
        // Body reading shares the same deadline as the request.
        return await ReadControlObjectAsync(response,limit,deadline.Token);
    }

    /// <summary>
    /// Reads a control reply of at most limit bytes that must be one JSON object without
    /// repeated property names; the legacy ApiClient reads its replies the same way.
    /// </summary>
    internal static async Task<string> ReadControlObjectAsync(HttpResponseMessage response,int limit,CancellationToken cancellationToken) {
        // As with rebase pages, the cap applies to Content-Length and again while streaming.
        if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Control response too large");
        using Stream input=await response.Content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream output=new();
        byte[] buffer=new byte[16*1024];int count;
        while((count=await input.ReadAsync(buffer,cancellationToken))!=0) {
            if(output.Length+count>limit)throw new InvalidDataException("Control response too large");
            output.Write(buffer,0,count);
        }
        using JsonDocument document=JsonDocument.Parse(output.ToArray());
        // Duplicate property names are rejected before the object check, and the raw text of the
        // parsed root is returned.
        SyncStateStorage.RejectDuplicateProperties(document.RootElement);
        if(document.RootElement.ValueKind!=JsonValueKind.Object)
            throw new InvalidDataException("Control response is not an object");
        return document.RootElement.GetRawText();
    }

    /// <summary>
    /// Used on every heartbeat. The drive binding is checked with false, and once a target exists,
    /// a present namespace must equal its NamespaceKey, while an absent namespace passes.
    /// </summary>
    private void ValidateHeartbeatBinding(JsonElement root) {
        _driveBinding.Validate(root,false);
        lock(_gate)
            if(_target!=null && root.TryGetProperty("object_namespace",out JsonElement namespaceValue) &&
                namespaceValue.GetString()!=_target.NamespaceKey)
                throw new InvalidDataException("Object namespace changed within connection");
    }

    /// <summary>
    /// Returns the bound target under the lock, so callers get a consistent target even if
    /// revocation follows.
    /// </summary>
    private DirectUploadTarget RequireReady() { lock(_gate) { if(_ready!=1 || _target==null)throw new IOException("PostgreSQL control/data capabilities unavailable");return _target; } }

    /// <summary>
    /// Only the flag and the read transport are reset. _target stays bound, so a later heartbeat
    /// must match it.
    /// </summary>
    private void RevokeCachedAccess() {
        lock(_gate) {
            _ready=0;
            _reads?.Clear();
        }
    }

    private static void ValidateOperation(string? value) {
        // Operation ids must be exactly 32 lowercase hex characters, and null fails.
        if(value==null || value.Length!=32 || value.Any(c=>!(c is >='0' and <='9' or >='a' and <='f')))
            throw new InvalidDataException("Durable operation identity required");
    }
    /// <summary>
    /// Access is revoked before both clients are disposed.
    /// </summary>
    public void Dispose() { RevokeCachedAccess();_control.Dispose();_data.Dispose(); }
}
