/*
 * Starts the program in this process with RunningDesktop and checks what each page was sent at
 * start, a wallpaper per screen and a visible dock. It then quits from the flyout and waits until
 * the context ends its thread.
 */
namespace evveZo.Desktop.Tests;

public class StartTests
{
    [Fact]
    public void StartShowsEveryPageWithItsStateAndTheTrayQuitEndsIt()
    {
        using var desktop = new RunningDesktop();
        foreach (var page in new[] { "/index.html?wallpaper=1", "/dock.html", "/tray.html" })
            Assert.Equal("valley", desktop.LastSent(page, "native-state").GetProperty("scene").GetString());
        Assert.Equal(Screen.AllScreens.Length, desktop.Context.Wallpapers.Count);
        Assert.True(desktop.Ui(() => desktop.Context.Dock.Visible));
        // The scene cache refuses paths without a drive letter (README); nothing else is logged.
        var log = Path.Combine(desktop.DataDirectory, "desktop.log");
        // Only lines starting with a digit count as entries; a missing log passes, and each entry
        // must carry the cache message.
        Assert.All(File.Exists(log) ? File.ReadAllLines(log).Where(line => char.IsDigit(line.FirstOrDefault())) : [],
            line => Assert.Contains("Szenencache muss lokal sein.", line));

        desktop.Page(desktop.Context.Flyout, new { type = "native", action = "quit" });
        RunningDesktop.Until(() => desktop.Ended);
    }
}
