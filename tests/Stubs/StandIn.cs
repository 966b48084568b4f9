/*
 * Runs a stand-in of stubs/ as its own process for the tests that go through the program's clients:
 * the web API host (its build of the tests' own configuration) and radicale (stubs/radicale/start.sh),
 * each on free loopback ports, waiting until they listen and stopping them at the end. A stand-in
 * that cannot start (its Debian package missing, say) fails the test with its output.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace AI_CRM.Tests.Stubs;

internal sealed class StandIn : IAsyncDisposable
{
    private readonly Process _process;
    public int Port { get; }
    public int SmtpPort { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    private StandIn(Process process, int port, int smtpPort) { _process = process; Port = port; SmtpPort = smtpPort; }

    /// <summary>The repository this file was compiled from (tests/Stubs/ → two levels up), else the one the tests run in.</summary>
    private static string RepoRoot([CallerFilePath] string file = "")
    {
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); !Directory.Exists(Path.Combine(root, "stubs")) && dir is not null; dir = dir.Parent)
            root = dir.FullName;
        return root;
    }

    /// <summary>The web API host with SMTP (user "u", password "p"), relay sender relay@example.jp, mail in <paramref name="mailbox"/>.</summary>
    public static Task<StandIn> WebApiAsync(string mailbox)
    {
        // bin/<Configuration>/net10.0/ of the tests names the configuration the host was built in.
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        var dll = Path.Combine(RepoRoot(), "stubs", "WebApi", "bin", configuration, "net10.0", "AI_CRM.Stubs.WebApi.dll");
        var (port, smtp) = (FreePort(), FreePort());
        return StartAsync("dotnet", [dll, "--port", $"{port}", "--smtp-port", $"{smtp}", "--smtp-user", "u", "--smtp-password", "p",
            "--mailbox", mailbox, "--mail-from", "relay@example.jp"], port, smtp);
    }

    /// <summary>radicale with the user of stubs/radicale/users, storing under <paramref name="storage"/>.</summary>
    public static Task<StandIn> RadicaleAsync(string storage)
    {
        var port = FreePort();
        return StartAsync("sh", [Path.Combine(RepoRoot(), "stubs", "radicale", "start.sh"), storage, $"{port}"], port, 0);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task<StandIn> StartAsync(string program, string[] args, int port, int smtpPort)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        var standIn = new StandIn(process, port, smtpPort);
        foreach (var p in new[] { port, smtpPort }.Where(p => p > 0))
            for (var i = 0; ; i++)
            {
                try { using var c = new TcpClient(); await c.ConnectAsync(IPAddress.Loopback, p); break; }
                catch (SocketException) when (i < 300 && !process.HasExited) { await Task.Delay(100); }
                catch (SocketException)
                {
                    await standIn.DisposeAsync();
                    throw new InvalidOperationException($"{Path.GetFileName(program)} did not start: {await output}{await errors}");
                }
            }
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
