/*
 * Test fixture that runs the server build as a separate dotnet process on a free loopback port
 * with its own data folder. It blocks until the admin state route answers, offers helpers to post
 * admin commands and read state, and kills the process on Dispose. Derived fixtures pass their own
 * command-line arguments through the internal constructor.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CylaVel.Tests;

/// <summary>
/// Starts the server stand-in from stubs/Server on a free loopback port for one test class.
/// </summary>
public class ServerStandIn : IDisposable
{
    private readonly Process _process;
    public string Origin { get; }
    public string Data { get; } = TestEnvironment.NewFolder();

    /// <summary>
    /// The parameterless constructor starts the server with "--bridge"; other fixtures such as
    /// SyncServer choose different arguments.
    /// </summary>
    public ServerStandIn() : this("--bridge") { }

    internal ServerStandIn(params string[] arguments)
    {
        TestEnvironment.Isolate();
        // Binding port 0 makes the OS choose a free port, which is read back and then released so
        // the child process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Origin = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("dotnet")
        {
            Arguments = $"\"{ServerDll()}\" --urls {Origin} --data \"{Data}\" {string.Join(" ", arguments)}",
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        _process = Process.Start(start)!;
        // Empty handlers plus asynchronous reads keep both redirected streams drained, so the
        // child never stalls on a full output pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls every 200 ms. The exception filter lets attempts 0 to 99 retry, so after about 20
        // seconds the 101st failure propagates out of the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try { http.GetStringAsync(Origin + "/admin/state").GetAwaiter().GetResult(); break; }
            catch (HttpRequestException) when (attempt < 100) { Thread.Sleep(200); }
        }
    }

    private static string ServerDll()
    {
        // Walks up from the test output folder until it finds the folder holding CylaVel.slnx. It
        // then picks the most recently written server DLL anywhere under stubs/Server/bin,
        // whatever the build configuration folder.
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "CylaVel.slnx"))) directory = directory.Parent!;
        return new DirectoryInfo(Path.Combine(directory.FullName, "stubs", "Server", "bin"))
            .EnumerateFiles("CylaVel.ServerStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(file => file.LastWriteTimeUtc).First().FullName;
    }

    public async Task<string> AdminAsync(string route, HttpContent? body = null)
    {
        using var http = new HttpClient();
        // Posts to /admin/{route} with an empty body when none is given. A non-success status
        // throws, otherwise the response text is returned.
        using var response = await http.PostAsync(Origin + "/admin/" + route, body ?? new StringContent(""));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<string> StateAsync()
    {
        using var http = new HttpClient();
        return await http.GetStringAsync(Origin + "/admin/state");
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited. That case is
        // swallowed so the process object is still disposed.
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
