/*
 * Runs the built program as its own process through ProgramProcess and drives its tray and dock
 * pages by appending messages to the inbox. It reads the results back from four places: the
 * native-state messages in the transcript, native-settings.json, the run-key file Mono keeps under
 * HOME, and the data folder. Each request is followed by an Await on the matching native-state
 * before any file is read, because the program handles inbox messages on its own schedule.
 */
using System.Text.Json;

namespace evveZo.Desktop.Tests;

/// <summary>Jobs that start the program's own file again, run from the built program.</summary>
public class ProgramJobsTests
{
    [Fact]
    public void TrayTogglesTheStartupEntryAndTheDesktopIconsAndQuitRestoresThem()
    {
        // Declared before the program, so it is disposed after it: the process is killed first,
        // then the folder is deleted.
        using var home = new TestFolder();
        using var program = new ProgramProcess(ProgramProcess.Built, home);
        // The stored default hides the icons: the lease keeps a record and a guardian beside it.
        program.Await("/tray.html", "native-state", state => !state.GetProperty("iconsVisible").GetBoolean());
        // Exactly one record must exist, and the guardian's marker sits beside it under the
        // record's name plus .ready.
        var record = Assert.Single(Directory.GetFiles(program.DataDirectory, "desktop-icons-*.json"));
        Assert.True(File.Exists(record + ".ready"));

        program.Page("/tray.html", DesktopJobsTests.Native("setDesktopIcons", new { visible = true }));
        program.Await("/tray.html", "native-state", state => state.GetProperty("iconsVisible").GetBoolean());
        // Showing the icons also rewrites the stored preference, so HideDesktopIcons reads false
        // here.
        Assert.False(JsonDocument.Parse(File.ReadAllText(Path.Combine(program.DataDirectory, "native-settings.json"))).RootElement.GetProperty("HideDesktopIcons").GetBoolean());
        program.Page("/tray.html", DesktopJobsTests.Native("setDesktopIcons", new { visible = false }));
        program.Await("/tray.html", "native-state", state => !state.GetProperty("iconsVisible").GetBoolean());

        // Mono keeps the current user's Run key as an XML file under HOME, which is why the quotes
        // around the program path appear as &quot; below.
        var run = Path.Combine(home.Path, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        program.Page("/tray.html", DesktopJobsTests.Native("startup", new { enabled = true }));
        program.Await("/tray.html", "native-state", state => state.GetProperty("startup").GetBoolean());
        Assert.Contains($"&quot;{ProgramProcess.Built}&quot; --wallpaper", File.ReadAllText(run));
        // The dock's request is sent, but only the tray's native-state is awaited, so the check on
        // the run key follows the tray's request.
        program.Page("/dock.html", DesktopJobsTests.Native("startup", new { enabled = false }));
        program.Page("/tray.html", DesktopJobsTests.Native("startup", new { enabled = false }));
        program.Await("/tray.html", "native-state", state => !state.GetProperty("startup").GetBoolean());
        Assert.DoesNotContain("--wallpaper", File.ReadAllText(run));

        program.Page("/tray.html", new { type = "native", action = "quit" });
        // Quit must end the process within 20 seconds with exit code 0, and the pattern
        // desktop-icons-* covers both the record and its .ready file.
        Assert.True(program.Exited(20_000));
        Assert.Equal(0, program.ExitCode);
        Assert.Empty(Directory.GetFiles(program.DataDirectory, "desktop-icons-*"));
    }
}
