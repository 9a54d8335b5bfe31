/*
 * Starts the built program in each command-line mode through ProgramProcess with a temporary home
 * folder. The tests check how the program exits, the reports it writes and which folders it leaves
 * behind. Reports are single JSON files, and audit and capture output are JSON lines read by
 * Records. Modes that keep running are driven by page messages. The tests wait on those modes with
 * RunningDesktop.Until before a quit message ends them.
 */
using System.Diagnostics;
using System.Text.Json;

namespace evveZo.Desktop.Tests;

/// <summary>The command-line modes of Program.Main, each started as the built program.</summary>
public class ModesTests
{
    /// <summary>
    /// Parses each line as its own document, so a blank line would make Parse throw.
    /// </summary>
    private static JsonElement[] Records(string path) => File.ReadAllLines(path).Select(line => JsonDocument.Parse(line).RootElement).ToArray();

    [Fact]
    public void SmokeTestReportsWhichCheckFailedWithTheStandIn()
    {
        using var home = new TestFolder();
        var report = home.File("smoke/report.json");
        using var program = new ProgramProcess(ProgramProcess.Built, home, "--smoke-test", report, "--data-dir", home.File("data"));
        Assert.True(program.Exited(60_000));
        var result = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        // The local checks fail, while both isolation flags are true and index.html is listed with
        // a hash.
        Assert.False(result.GetProperty("localChecksPassed").GetBoolean());
        Assert.True(result.GetProperty("automaticUpdatesIsolated").GetBoolean());
        Assert.True(result.GetProperty("desktopWheelHookIsolated").GetBoolean());
        Assert.Contains("index.html", result.GetProperty("assetHashes").EnumerateObject().Select(item => item.Name));
        // The stand-in moves no window, so the dock's placement cannot be read back.
        Assert.Contains("Notch befindet sich nicht am oberen Bildschirmrand.", result.GetProperty("error").GetString());
        // The data folder named on the command line does not exist after the run.
        Assert.False(Directory.Exists(program.DataDirectory));
    }

    [Fact]
    public void TempuruTestNeedsANewDataFolderAndReportsWithoutTheEngine()
    {
        using var home = new TestFolder();
        Directory.CreateDirectory(home.File("existing"));
        // An existing data folder is refused: the program exits, writes no report and leaves the
        // folder empty.
        using (var refused = new ProgramProcess(ProgramProcess.Built, home, "--tempuru-test", home.File("refused.json"), "--data-dir", home.File("existing")))
            Assert.True(refused.Exited(10_000));
        Assert.False(File.Exists(home.File("refused.json")));
        Assert.Empty(Directory.GetFileSystemEntries(home.File("existing")));

        using var program = new ProgramProcess(ProgramProcess.Built, home, "--tempuru-test", home.File("tempuru.json"), "--data-dir", home.File("fresh"));
        Assert.True(program.Exited(120_000));
        var result = JsonDocument.Parse(File.ReadAllText(home.File("tempuru.json"))).RootElement;
        // A fresh folder runs the check, which fails with an error mentioning Object while the
        // profile is still reported as isolated.
        Assert.False(result.GetProperty("passed").GetBoolean());
        Assert.Contains("Object", result.GetProperty("error").GetString());
        Assert.True(result.GetProperty("profileIsolated").GetBoolean());
    }

    [Fact]
    public void PointerAuditRecordsTrustedPagePointersAndCapturesUntilQuit()
    {
        using var home = new TestFolder();
        var output = home.File("audit.jsonl");
        using var program = new ProgramProcess(ProgramProcess.Built, home, "--pointer-audit", output, "--data-dir", home.File("data"));
        // Waits for the dock's first native-state, so the messages below reach a dock that is
        // running.
        program.Await("/dock.html", "native-state", _ => true);
        // Of these three, only the trusted click from the dock may become a pointer record; the
        // untrusted click and the tray keydown must not.
        program.Page("/dock.html", new { type = "native", action = "pointerAudit", @event = "click", trusted = true, target = "notes" });
        program.Page("/dock.html", new { type = "native", action = "pointerAudit", @event = "click", trusted = false, target = "audio" });
        program.Page("/tray.html", new { type = "native", action = "pointerAudit", @event = "keydown", trusted = true, target = "quit" });
        // The startup sample comes ten seconds after the start.
        RunningDesktop.Until(() => File.Exists(output) && File.ReadAllText(output).Contains("wallpaper-sample"), 30);
        program.Page("/tray.html", new { type = "native", action = "quit" });
        Assert.True(program.Exited(20_000));
        var records = Records(output);
        // The hook status comes first, and audit-complete comes last, after the quit.
        Assert.Equal("startupHookStatus", records[0].GetProperty("kind").GetString());
        var pointer = Assert.Single(records, record => record.GetProperty("kind").GetString() == "pointer");
        Assert.Equal("Dock", pointer.GetProperty("window").GetString());
        Assert.Equal("notes", pointer.GetProperty("target").GetString());
        var sample = records.First(record => record.GetProperty("kind").GetString() == "wallpaper-sample");
        Assert.Equal("startup", sample.GetProperty("label").GetString());
        // The captures go into the single audit-captures-* folder in the home folder, which holds
        // the image the sample names.
        var captures = Directory.GetDirectories(home.Path, "audit-captures-*").Single();
        Assert.Contains(sample.GetProperty("monitors")[0].GetProperty("image").GetString(), Directory.GetFiles(captures).Select(Path.GetFileName));
        Assert.Equal("audit-complete", records.Last().GetProperty("kind").GetString());
    }

    [Fact]
    public void LiveCaptureRunsOnlyOnTheDefaultProfile()
    {
        using var home = new TestFolder();
        using (var refused = new ProgramProcess(ProgramProcess.Built, home, "--live-capture", home.File("refused.jsonl"), "--data-dir", home.File("data")))
            Assert.True(refused.Exited(10_000));
        // With --data-dir this mode writes no output and makes no data folder.
        Assert.False(File.Exists(home.File("refused.jsonl")) || Directory.Exists(home.File("data")));

        var output = home.File("live.jsonl");
        using var program = new ProgramProcess(ProgramProcess.Built, home, "--live-capture", output);
        // The series starts 35 s after the start; without the engine's metrics its first frame fails.
        RunningDesktop.Until(() => File.Exists(output) && File.ReadAllText(output).Contains("live-capture-complete"), 60);
        var records = Records(output);
        // Exactly these four kinds, in this order; the fourth gives the reason
        // capture-unavailable.
        Assert.Equal(["live-capture-start", "live-capture-ready", "live-capture-frame", "live-capture-complete"], records.Select(record => record.GetProperty("kind").GetString()));
        Assert.Equal("capture-unavailable", records[3].GetProperty("reason").GetString());
        program.Page("/tray.html", new { type = "native", action = "quit" });
        Assert.True(program.Exited(20_000));
    }

    [Fact]
    public void DockCheckRefusesAnExistingFolder()
    {
        using var home = new TestFolder();
        Directory.CreateDirectory(home.File("existing"));
        using var program = new ProgramProcess(ProgramProcess.Built, home, "--dock-qa", "--data-dir", home.File("existing"));
        // The notice waits for its OK.
        Assert.False(program.Exited(3000));
        // xdotool presses Return to confirm the notice.
        using (var key = Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }))
            key!.WaitForExit();
        Assert.True(program.Exited(10_000));
        // The refused folder stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(home.File("existing")));
    }

    [Fact]
    public void HelperRolesEndWithoutWindowsOrData()
    {
        using var home = new TestFolder();
        // Three helper calls: the guardian without and with an icons file path, then the update
        // helper.
        foreach (var arguments in new[] { new[] { "--icon-guardian", "1", "2" }, ["--icon-guardian", "1", "2", home.File("desktop-icons-x.json")], ["--apply-update", "1"] })
        {
            using var helper = new ProgramProcess(ProgramProcess.Built, home, arguments);
            Assert.True(helper.Exited(10_000));
            // Each call ends by itself with exit code 0.
            Assert.Equal(0, helper.ExitCode);
        }
        // Neither a transcript file nor a .local folder appears in the home folder.
        Assert.False(File.Exists(home.File("transcript")) || Directory.Exists(Path.Combine(home.Path, ".local")));
    }
}
