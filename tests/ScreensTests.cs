/*
 * Starts Xephyr with two Xinerama screens side by side, 1280x1024 and 1024x768, and runs the built
 * program on that display. It reads from the transcript what the first wallpaper page was sent and
 * checks each screen's place beside the main screen and the shared panorama bounds. Then it moves
 * the pointer with xdotool and checks the pointer-state values. Xephyr is killed in finally, so it
 * does not outlive a failing test.
 */
using System.Diagnostics;
using System.Text.Json;

namespace evveZo.Desktop.Tests;

/// <summary>
/// One wallpaper per screen, on two screens side by side: a nested X server (Xephyr) with
/// Xinerama inside the test's display.
/// </summary>
public class ScreensTests
{
    [Fact]
    public void EveryScreenGetsItsWallpaperPlaceInThePanoramaAndOnlyItsOwnPointer()
    {
        // Takes the first display number from 40 to 89 that has no X lock file in /tmp.
        var number = Enumerable.Range(40, 50).First(candidate => !File.Exists($"/tmp/.X{candidate}-lock"));
        using var screens = Process.Start(new ProcessStartInfo("Xephyr", $":{number} +xinerama -screen 1280x1024 -screen 1024x768") { UseShellExecute = false, RedirectStandardError = true })!;
        try
        {
            // The display's socket appears once Xephyr accepts clients.
            RunningDesktop.Until(() => File.Exists($"/tmp/.X11-unix/X{number}"));
            using var home = new TestFolder();
            using var program = new ProgramProcess(ProgramProcess.Built, home, $":{number}", ["--data-dir", home.File("data")]);
            program.Await("/dock.html", "native-state", _ => true);
            // native-state is sent more than once, so grouping by display id keeps the first
            // record of each screen.
            var displays = File.ReadAllLines(program.Transcript).Where(line => line.StartsWith("/index.html?wallpaper=1\tto-page\t{\"type\":\"native-state\""))
                .Select(line => JsonDocument.Parse(line.Split('\t')[2]).RootElement.GetProperty("display"))
                .GroupBy(display => display.GetProperty("id").GetString()).Select(group => group.First()).ToArray();
            Assert.Equal(["main", "east"], displays.Select(display => display.GetProperty("relative").GetString()));
            Assert.Equal(1280, displays[1].GetProperty("bounds").GetProperty("x").GetInt32());
            // 1280 + 1024 = 2304 wide, and the taller screen's 1024 high.
            Assert.All(displays, display => Assert.Equal("{\"x\":0,\"y\":0,\"width\":2304,\"height\":1024}", display.GetProperty("panoramaBounds").GetRawText()));

            // Over the second screen: its page gets the pointer, the first its own centre.
            var pointer = new ProcessStartInfo("xdotool", "mousemove 1792 576") { UseShellExecute = false };
            pointer.EnvironmentVariables["DISPLAY"] = $":{number}";
            Process.Start(pointer)!.WaitForExit();
            // With the pointer at (1792, 576), x 0 and y 0.5 match its offset from the second
            // screen's centre (1792, 384) divided by half that screen's size (512, 384).
            RunningDesktop.Until(() => File.ReadAllText(program.Transcript).Contains("{\"type\":\"pointer-state\",\"x\":0,\"y\":0.5}"));
            var states = File.ReadAllLines(program.Transcript).Where(line => line.Contains("pointer-state")).Select(line => line.Split('\t')[2]).ToArray();
            Assert.Contains("{\"type\":\"pointer-state\",\"x\":0,\"y\":0}", states);
            Assert.DoesNotContain(states, state => state.Contains("\"x\":1,"));
            program.Page("/tray.html", new { type = "native", action = "quit" });
            Assert.True(program.Exited(20_000));
        }
        finally
        {
            screens.Kill();
            screens.WaitForExit();
        }
    }
}
