namespace evveZo.Desktop.Tests;

/// <summary>Automatic updates of an installed copy, from the update server's stand-in.</summary>
public class UpdateJobsTests
{
    /// <summary>
    /// GetProperty throws if the message lacks updateStatus, which fails the test at that point.
    /// </summary>
    private static string Status(System.Text.Json.JsonElement state) => state.GetProperty("updateStatus").GetString()!;

    [Fact]
    public void SwitchingUpdatesOffDropsTheFetchedPackage()
    {
        using var servers = new StandInServers(setup: UpdateTransferTests.Setup);
        using var home = new TestFolder();
        using var program = new ProgramProcess(ProgramProcess.Install(home), home);
        // The predicate accepts any message, so this checks the first native-state the tray
        // reports.
        Assert.True(program.Await("/tray.html", "native-state", _ => true).GetProperty("updatesSupported").GetBoolean());
        program.Await("/tray.html", "native-state", state => Status(state) == "ready", 60);
        var cache = Path.Combine(program.DataDirectory, "updates");
        // Assert.Single fails unless the cache holds exactly one package folder, and returns that
        // folder.
        var folder = Assert.Single(Directory.GetDirectories(cache));
        Assert.Equal(["evveZo-Worlds-1.1.0-Setup.exe", "manifest.json", "owner"], Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));

        program.Page("/tray.html", new { type = "native", action = "setAutomaticUpdates", enabled = false });
        var state = program.Await("/tray.html", "native-state", state => !state.GetProperty("updatesEnabled").GetBoolean());
        Assert.Equal("idle", Status(state));
        // The check matches the exact text, so it depends on the settings file being written
        // without spaces around the colon.
        Assert.Contains("\"AutomaticUpdates\":false", File.ReadAllText(Path.Combine(program.DataDirectory, "native-settings.json")));
        // The package folder may still exist when the state turns idle, so this waits for it to
        // go.
        RunningDesktop.Until(() => !Directory.Exists(folder), 45);
        // A zero wait checks that turning updates off leaves the program running.
        Assert.False(program.Exited(0));
    }

    [Fact]
    public void IdleDesktopHandsOffToTheHelperWhichRunsTheSetup()
    {
        using var servers = new StandInServers(setup: UpdateTransferTests.Setup);
        using var home = new TestFolder();
        var installed = ProgramProcess.Install(home);
        using var program = new ProgramProcess(installed, home);
        // With updates on, the idle program ends on its own with code 0 once the package is ready.
        Assert.True(program.Exited(120_000));
        Assert.Equal(0, program.ExitCode);
        var record = Path.Combine(Path.GetDirectoryName(installed)!, "setup-record.txt");
        RunningDesktop.Until(() => File.Exists(record) && !Directory.EnumerateFileSystemEntries(Path.Combine(program.DataDirectory, "updates")).Any());
        Assert.StartsWith("evveZo Worlds 1.1.0\n/VERYSILENT", File.ReadAllText(record));
    }

    [Fact]
    public void FailingSetupStartsTheInstalledProgramAgain()
    {
        using var servers = new StandInServers(setup: UpdateTransferTests.Setup);
        using var home = new TestFolder();
        var installed = ProgramProcess.Install(home);
        // The setup cannot write its record where a folder of that name stands.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(installed)!, "setup-record.txt"));
        using var program = new ProgramProcess(installed, home);
        Assert.True(program.Exited(120_000));
        // The restarted copy loads its pages again and quits through its tray.
        RunningDesktop.Until(() => File.ReadAllLines(program.Transcript).Count(line => line.StartsWith("/dock.html\tnavigated")) == 2, 60);
        program.Page("/tray.html", new { type = "native", action = "quit" });
        RunningDesktop.Until(() => !Directory.EnumerateFileSystemEntries(Path.Combine(program.DataDirectory, "updates")).Any()
            && !ProgramProcess.Running(installed), 30);
    }
}
