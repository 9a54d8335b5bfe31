/*
 * Runs stubs/serve.py under python3 with the optional setup and scenes folders, and treats it as
 * ready once its first output line reads serving. The arguments are kept, so Start can launch the
 * same server again after Stop.
 */
using System.Diagnostics;

namespace evveZo.Desktop.Tests;

/// <summary>
/// The servers' stand-ins (stubs/serve.py) on this machine, where stubs/hosts.sh has pointed
/// their host names. Stop and Start again give a relay with fresh state.
/// </summary>
internal sealed class StandInServers : IDisposable
{
    /// <summary>
    /// The stubs folder is four levels above the test assembly's folder.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StandInServers).Assembly.Location)!, "..", "..", "..", "..", "stubs"));
    private readonly string[] arguments;
    private Process? process;

    internal StandInServers(string? setup = null, string? scenes = null)
    {
        arguments = [Path.Combine(Stubs, "serve.py"), .. setup is null ? [] : new[] { "--setup", setup }, .. scenes is null ? [] : new[] { "--scenes", scenes }];
        Start();
    }

    internal void Start()
    {
        var start = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in arguments) start.Arguments += "\"" + argument + "\" ";
        process = Process.Start(start)!;
        // ReadLine blocks until the server prints; any other first line, or end of output (null),
        // throws.
        if (process.StandardOutput.ReadLine() != "serving") throw new InvalidOperationException("Die Server-Platzhalter starten nicht (stubs/hosts.sh ausgeführt?).");
    }

    internal void Stop()
    {
        // The null checks and the reset to null make Stop, or Dispose after Stop, do nothing when
        // no process is running.
        process?.Kill();
        process?.WaitForExit();
        process?.Dispose();
        process = null;
    }

    public void Dispose() => Stop();
}
