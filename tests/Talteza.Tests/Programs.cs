using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Talteza.Tests;

/// <summary>The built decoder and stand-ins, copied beside the tests.</summary>
static class Programs
{
    public static readonly string Decoder = Beside("Talteza.ReplayDecoder.exe");

    public static string Beside(string file) => Path.Combine(AppContext.BaseDirectory, file);

    public static Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(Beside(exe)) { UseShellExecute = false, RedirectStandardOutput = true };
        // ArgumentList passes each value as its own argument, so values with spaces such as "
        // Tester " reach the program unchanged.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>Writes a replay with the recorder stand-in.</summary>
    public static void Record(string file, params string[] options)
    {
        using var recorder = Start("ReplayRecorder.exe", [file, .. options]);
        // Draining the redirected output before WaitForExit keeps the child from blocking on a
        // full pipe.
        recorder.StandardOutput.ReadToEnd();
        recorder.WaitForExit();
        Assert.Equal(0, recorder.ExitCode);
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is released again for the server to
        // bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>The server stand-in, running on a free port of this machine.</summary>
public sealed class Server : IDisposable
{
    public const string Key = "test-key";
    private readonly Process _process;

    public Server()
    {
        var port = Programs.FreePort();
        _process = Programs.Start("ReplayServer.exe", port.ToString(), Key);
        // It prints its address once it listens.
        _process.StandardOutput.ReadLine();
        Address = $"http://127.0.0.1:{port}/";
    }

    public string Address { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// An N-format Guid makes the folder name unique for every instance, so tests never share
    /// files.
    /// </summary>
    protected string Folder { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "talteza-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The delete is recursive, so everything a test wrote is removed with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}
