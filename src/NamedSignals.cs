// The program's single-instance mutex and open-drive signal, shared between this user's processes.
// Windows has named kernel objects for them; Mono's named Mutex and EventWaitHandle reach only
// inside one process, so there a locked file and a signal file stand for them. These two types
// take the BCL names inside the CylaVel namespace, for the given code that names them.
namespace CylaVel;

internal sealed class Mutex : IDisposable
{
    private readonly System.Threading.Mutex? _kernel;
    private readonly FileStream? _lock;

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) { _kernel = new System.Threading.Mutex(initiallyOwned, name, out createdNew); return; }
        var stream = new FileStream(NamedSignal.PathOf(name, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { stream.Lock(0, 1); _lock = stream; createdNew = true; }
        catch (IOException) { stream.Dispose(); createdNew = false; }
    }

    public void Dispose()
    {
        _kernel?.Dispose();
        _lock?.Dispose();
    }
}

internal sealed class EventWaitHandle : IDisposable
{
    private readonly System.Threading.EventWaitHandle? _kernel;
    private readonly string _path = "";

    public EventWaitHandle(bool initialState, EventResetMode mode, string name)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) _kernel = new System.Threading.EventWaitHandle(initialState, mode, name);
        else _path = NamedSignal.PathOf(name, ".signal");
    }

    public bool Set()
    {
        if (_kernel is not null) return _kernel.Set();
        File.WriteAllText(_path, "");
        return true;
    }

    /// <summary>
    /// Consumes a pending signal (auto-reset), waiting up to the given time for one.
    /// </summary>
    public bool WaitOne(int millisecondsTimeout)
    {
        if (_kernel is not null) return _kernel.WaitOne(millisecondsTimeout);
        for (var waited = 0; ; waited += 50)
        {
            try { if (File.Exists(_path)) { File.Delete(_path); return true; } }
            catch (IOException) { }
            if (waited >= millisecondsTimeout) return false;
            Thread.Sleep(50);
        }
    }

    public void Dispose() => _kernel?.Dispose();
}

internal static class NamedSignal
{
    public static string PathOf(string name, string suffix)
    {
        var folder = Path.Combine(SecretStore.DirectoryPath, "signals");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' ? c : '_')) + suffix);
    }
}
