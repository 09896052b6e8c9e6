using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaroZa.Launcher;

/// <summary>
/// One launcher per data dir. The first one holds a named mutex and waits on a named event; a second one
/// finds the mutex taken, sets the event so the first comes to the front, and goes away.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private readonly RegisteredWaitHandle _wait;

    /// <summary>Runs, on a pool thread, in the first launcher each time another one starts.</summary>
    public Action? OnActivate { get; set; }

    private SingleInstance(Mutex mutex, EventWaitHandle activate)
    {
        _mutex = mutex;
        _activate = activate;
        _wait = ThreadPool.RegisterWaitForSingleObject(activate, (_, _) => OnActivate?.Invoke(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>The claim on dataDir (the default one when null), or null when a launcher already holds it.</summary>
    public static SingleInstance? TryClaim(string? dataDir)
    {
        var dir = Path.GetFullPath(dataDir ?? AppPaths.DataDir).TrimEnd('\\', '/').ToLowerInvariant();
        var name = @"Local\QuaroZaLauncher-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dir)))[..16];

        var mutex = new Mutex(true, name, out bool first);
        var activate = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-activate");
        if (first)
        {
            return new SingleInstance(mutex, activate);
        }

        Log.Write("another launcher already runs for this data dir; asking it to come to the front");
        activate.Set();
        activate.Dispose();
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        _wait.Unregister(null);
        _activate.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
