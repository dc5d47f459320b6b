// STAND-IN: this program stands in for the drive's server side, which is not in this repository
// and cannot be had. It serves, on 127.0.0.1 only, exactly the calls the CylaVel client makes: the
// v2 control plane (/api/v2/*.php), the legacy control plane (/api/agent/*), team enrolment and an
// S3-style object store, with its state in memory and object bytes in a data folder. Everything
// it answers is computed from the requests. The administrator's side comes from the start
// arguments (see Usage) and from the /admin/ routes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CylaVel.ServerStandIn;

const string Usage = """
    CylaVel server stand-in
      --urls http://127.0.0.1:PORT      where to listen (loopback only)
      --data FOLDER                     object bytes are kept here
      --legacy-code CODE                setup code of the legacy route (digits, or VELTEMEX-XXXX-XXXX)
      --team-code CODE                  setup code of the team route (digits)
      --storage-mode MODE               cloud_only, sync or choose (the device picks)
      --quota BYTES                     the drive's quota
      --update-version V --update-file F   a client update offered to older clients
      --bridge                          offer legacy devices the move to the v2 control plane
      --history-limit N                 change events kept before clients must rebase
    """;

var options = Options.Parse(args);
if (options.Data is null) { Console.Error.WriteLine(Usage); return 2; }
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var state = new ServerState(options);
Console.WriteLine("CylaVel server stand-in");
Console.WriteLine($"  drive {state.Drive.DriveId}, storage mode {options.StorageMode}, quota {options.Quota} bytes");
Console.WriteLine($"  legacy setup code: {options.LegacyCode}");
Console.WriteLine($"  team setup code:   {options.TeamCode}");
if (state.Update is { } offered) Console.WriteLine($"  client update {offered.Version} ({offered.Size} bytes, sha256 {offered.Sha256})");
if (options.Bridge) Console.WriteLine("  control-plane bridge offered to legacy devices");

app.Use(async (context, next) =>
{
    // Loopback only: the stand-in never answers another host.
    if (context.Connection.RemoteIpAddress is { } remote && !System.Net.IPAddress.IsLoopback(remote)) { context.Response.StatusCode = 403; return; }
    await next();
});

Routes.Map(app, state);
app.Run();
return 0;

sealed record Options(string? Data, string LegacyCode, string TeamCode, string StorageMode, long Quota,
    string? UpdateVersion, string? UpdateFile, bool Bridge, int HistoryLimit)
{
    public static Options Parse(string[] args)
    {
        string? Value(string name) => Array.LastIndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        return new(Value("--data"), Value("--legacy-code") ?? "VELTEMEX-1A2B-3C4D", Value("--team-code") ?? "246810",
            Value("--storage-mode") ?? "cloud_only", long.Parse(Value("--quota") ?? "10737418240"),
            Value("--update-version"), Value("--update-file"), args.Contains("--bridge"),
            int.Parse(Value("--history-limit") ?? "100000"));
    }
}

sealed record OfferedUpdate(string Version, string File, long Size, string Sha256);

sealed class Device
{
    public required string Id, Name, Token, DriveId;
    public string ControlPlane = "legacy";
    public string StorageMode = "";
    public bool Paused, Revoked, Disconnected;
    public string ClientVersion = "";
    public int FailedSignIns;
    public string? BridgeDigest;
    public bool BridgeConfirmed;
    public readonly List<string> UpdateReports = [];
}

sealed class ServerState
{
    public readonly Options Options;
    public readonly Drive Drive;
    public readonly ObjectStore Store;
    public readonly OfferedUpdate? Update;
    public readonly List<Device> Devices = [];
    public readonly Dictionary<string, JsonObject> TeamRequests = new(StringComparer.Ordinal);
    public readonly object Gate = new();

    public ServerState(Options options)
    {
        Options = options;
        Drive = new Drive(Guid.NewGuid().ToString("D"), options.HistoryLimit);
        Store = new ObjectStore(Path.GetFullPath(options.Data!));
        if (options.UpdateVersion is { } version && options.UpdateFile is { } file)
        {
            var bytes = File.ReadAllBytes(file);
            Update = new(version, Path.GetFullPath(file), bytes.Length, ObjectStore.Hex(SHA256.HashData(bytes)));
        }
    }

    public string[] SupportedModes => Options.StorageMode == "choose" ? ["cloud_only", "sync"] : [Options.StorageMode];

    public Device NewDevice(string name, string controlPlane, string? id = null, string? token = null)
    {
        var device = new Device
        {
            Id = id ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Name = name, Token = token ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            DriveId = Drive.DriveId, ControlPlane = controlPlane,
            StorageMode = Options.StorageMode == "choose" ? "" : Options.StorageMode
        };
        Devices.Add(device);
        Console.WriteLine($"device {device.Id} '{name}' enrolled on the {controlPlane} control plane");
        return device;
    }

    /// <summary>
    /// The update offered to a device whose reported version is older, bound to the device's plane.
    /// </summary>
    public JsonObject? UpdateFor(Device device, string plane)
    {
        if (Update is null || !Version.TryParse(Update.Version, out var offered)
            || (Version.TryParse(device.ClientVersion, out var running) && running >= offered)) return null;
        var id = CommandId(device);
        return new JsonObject
        {
            ["command_id"] = id, ["target_version"] = Update.Version, ["sha256"] = Update.Sha256, ["size"] = Update.Size,
            ["download_url"] = plane + "client_update.php?command_id=" + id
        };
    }

    public string CommandId(Device device) => ObjectStore.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(device.Id + "\n" + Update!.Version + "\n" + Update.Sha256)))[..32];
}
