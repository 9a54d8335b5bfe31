/*
 * Exercises the program's page-triggered jobs through RunningDesktop. RunningDesktop hosts the
 * program, sends a message as if it came from a chosen window, and reads back what each page was
 * sent. Native builds those messages in the bridge's shape. desktop.Ui runs a function and returns
 * its result, and the tests use it to read windows and to act on them. Where the program answers
 * later, RunningDesktop.Until polls. Private DesktopContext fields are reached by reflection to
 * read the dock menu, swap the launcher store and call the wheel hook directly.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace evveZo.Desktop.Tests;

/// <summary>The dock, tray and widget jobs, each started by the message its page sends.</summary>
public class DesktopJobsTests
{
    /// <summary>A page's message to the program, as the pages' bridge sends it.</summary>
    internal static object Native(string action, object? data = null)
    {
        // Starts with type native and the action, then copies each public property of data under
        // its own name, so new { kind = "notes" } adds kind: notes; with null data only type and
        // action remain.
        var message = new Dictionary<string, object?> { ["type"] = "native", ["action"] = action };
        foreach (var property in data?.GetType().GetProperties() ?? []) message[property.Name] = property.GetValue(data);
        return message;
    }

    [Fact]
    public void WidgetsOpenUnderTheDockHideWhileTheFlyoutShowsAndClose()
    {
        using var desktop = new RunningDesktop();
        var context = desktop.Context;
        // Sent as from the dock; the program creates the notes widget and keeps it in Widgets
        // under its kind.
        desktop.Page(context.Dock, Native("widget", new { kind = "notes" }));
        var notes = context.Widgets["notes"];
        Assert.True(desktop.Ui(() => notes.Visible));
        var area = context.MonitorWorkingArea;
        // The whole widget must lie inside the monitor's working area.
        Assert.True(area.Contains(notes.Bounds));
        // Expected top is an 8-pixel margin, the dock's 58-pixel height and an 8-pixel gap; for a
        // working area starting at 0 that is 74, in line with the dock's top of area.Top + 8 and
        // the Bottom + 8 rule in the input-check test.
        Assert.Equal(area.Top + 8 + 58 + 8, notes.Top);
        // The tray page learns of the open widget through the widgets map in its native-state
        // message.
        Assert.True(desktop.LastSent("/tray.html", "native-state").GetProperty("widgets").GetProperty("notes").GetBoolean());

        // While the flyout shows, the desktop is not in front: the widget saves and hides.
        desktop.Ui(() => { context.ShowTray(); return true; });
        // The hiding is polled for, so it may come after ShowTray returns.
        RunningDesktop.Until(() => !desktop.Ui(() => notes.Visible));
        // Before hiding, the widget's page is sent a flush command.
        Assert.Equal("flush", desktop.LastSent("/widgets.html?kind=notes", "widget-command").GetProperty("command").GetString());
        desktop.Ui(() => { context.Flyout.Hide(); return true; });
        // Once the flyout hides, the same widget shows again.
        RunningDesktop.Until(() => desktop.Ui(() => notes.Visible));

        // closePopup from the widget itself hides it; its page is sent pause, and the dock's next
        // state reports notes as closed.
        desktop.Page(notes, Native("closePopup"));
        Assert.False(desktop.Ui(() => notes.Visible));
        Assert.Equal("pause", desktop.LastSent("/widgets.html?kind=notes", "widget-command").GetProperty("command").GetString());
        Assert.False(desktop.LastSent("/dock.html", "native-state").GetProperty("widgets").GetProperty("notes").GetBoolean());

        // The same widget message from the flyout toggles: the first call opens audio, the second
        // hides it again.
        desktop.Page(context.Flyout, Native("widget", new { kind = "audio" }));
        Assert.True(desktop.Ui(() => context.Widgets["audio"].Visible));
        desktop.Page(context.Flyout, Native("widget", new { kind = "audio" }));
        Assert.False(desktop.Ui(() => context.Widgets["audio"].Visible));
        // An unknown kind from the dock and launcher from the wallpaper create nothing, so only
        // audio and notes are keys; launcher asked for by the dock is accepted in the launcher
        // test.
        desktop.Page(context.Dock, Native("widget", new { kind = "editor" }));
        desktop.Page(context.Wallpaper, Native("widget", new { kind = "launcher" }));
        Assert.Equal(["audio", "notes"], context.Widgets.Keys.OrderBy(kind => kind));
    }

    [Fact]
    public void DesktopIconsStayAsTheyAreWhenTheGuardianIsNotReady()
    {
        // The guardian is the program's own file started again; the test host, started in its
        // place, ends before its ready mark.
        using var desktop = new RunningDesktop();
        // Hiding the icons fails because the guardian never reports ready: the tray gets the error
        // text, the icons stay reported as visible, no desktop-icons-* file remains, and the saved
        // setting keeps HideDesktopIcons false.
        desktop.Page(desktop.Context.Flyout, Native("setDesktopIcons", new { visible = false }));
        var state = desktop.LastSent("/tray.html", "native-state");
        Assert.Equal("Die Desktopsymbole konnten nicht sicher umgeschaltet werden.", state.GetProperty("desktopIconsError").GetString());
        Assert.True(state.GetProperty("iconsVisible").GetBoolean());
        Assert.Empty(Directory.GetFiles(desktop.DataDirectory, "desktop-icons-*"));
        Assert.Contains("\"HideDesktopIcons\":false", File.ReadAllText(Path.Combine(desktop.DataDirectory, "native-settings.json")));
    }

    [Fact]
    public void DockMenuItemsDoWhatTheySay()
    {
        using var desktop = new RunningDesktop();
        var context = desktop.Context;
        // Reads the private dockMenu field on each call, since every dockMenu request can change
        // it; the field can be null, which is why the last check uses Menu()?.
        ContextMenuStrip Menu() => desktop.Ui(() => (ContextMenuStrip)typeof(DesktopContext).GetField("dockMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(context)!);
        // Single throws if the label is missing or appears twice, so each click hits exactly one
        // item.
        void Click(string label) => desktop.Ui(() => { Menu().Items.Cast<ToolStripItem>().Single(item => item.Text == label).PerformClick(); return true; });

        desktop.Page(context.Dock, Native("dockMenu", new { kind = "notes" }));
        // For notes there are two notes items, an entry with empty text between the groups, and
        // then the two general items.
        Assert.Equal(["Notizen öffnen", "Neue Notiz", "", "Tal-Menü öffnen", "Alle Widgets schließen"],
            desktop.Ui(() => Menu().Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray()));
        Click("Neue Notiz");
        // The new-note item opens the widget and sends its page newNote.
        RunningDesktop.Until(() => desktop.Sent().Any(item => item.Page == "/widgets.html?kind=notes" && item.Message.GetProperty("type").GetString() == "widget-command"
            && item.Message.GetProperty("command").GetString() == "newNote"));
        Assert.True(desktop.Ui(() => context.Widgets["notes"].Visible));

        desktop.Page(context.Dock, Native("dockMenu", new { kind = "notes" }));
        // With notes visible, the first item now offers to close instead of to open.
        Assert.Equal("Notizen schließen", desktop.Ui(() => Menu().Items[0].Text));
        desktop.Page(context.Dock, Native("dockMenu", new { kind = "launcher" }));
        Click("Programme öffnen");
        RunningDesktop.Until(() => desktop.Ui(() => context.Widgets.TryGetValue("launcher", out var launcher) && launcher.Visible));
        // An empty kind gives only the two general items.
        desktop.Page(context.Dock, Native("dockMenu", new { kind = "" }));
        Assert.Equal(["Tal-Menü öffnen", "Alle Widgets schließen"], desktop.Ui(() => Menu().Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray()));
        Click("Alle Widgets schließen");
        // Closing all hides every widget but leaves them in Widgets.
        RunningDesktop.Until(() => desktop.Ui(() => context.Widgets.Values.All(widget => !widget.Visible)));
        desktop.Page(context.Dock, Native("dockMenu", new { kind = "" }));
        Click("Tal-Menü öffnen");
        Assert.True(desktop.Ui(() => context.Flyout.Visible));
        // Only the dock asks for its menu.
        desktop.Page(context.Flyout, Native("dockMenu", new { kind = "audio" }));
        // After the flyout's request the menu holds no audio item, and an empty array stands in
        // for a menu that does not exist.
        Assert.DoesNotContain("Musik öffnen", desktop.Ui(() => Menu()?.Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray() ?? []));
    }

    [Fact]
    public void NotesExportWritesPlainUtf8TextOnlyAfterTheDialog()
    {
        using var desktop = new RunningDesktop();
        var context = desktop.Context;
        desktop.Page(context.Dock, Native("widget", new { kind = "notes" }));
        var notes = context.Widgets["notes"];
        JsonElement Result() => desktop.LastSent("/widgets.html?kind=notes", "save-text-result");

        // 1,048,577 characters is one more than 1 MiB of single-byte text, the smallest text
        // refused as too large.
        desktop.Page(notes, Native("saveText", new { requestId = "big", text = new string('x', 1_048_577), fileName = "Plan.txt" }));
        Assert.Equal("Die Datei ist zu groß (maximal 1 MiB).", Result().GetProperty("error").GetString());
        // Only the notes widget exports.
        desktop.Page(context.Flyout, Native("saveText", new { requestId = "tray", text = "x", fileName = "Plan.txt" }));
        // The flyout's request produced no result: the last result is still the big one.
        Assert.Equal("big", Result().GetProperty("requestId").GetString());

        // The page suggests a name only: no folder, and a text extension.
        Assert.Equal("Plan.txt", desktop.PageWithDialog(notes, Native("saveText", new { requestId = "cancel", text = "x", fileName = "Programme/Plan.exe" }), "Cancel"));
        RunningDesktop.Until(() => Result().GetProperty("requestId").GetString() == "cancel");
        // A cancel ends in a result marked canceled rather than an error.
        Assert.True(Result().GetProperty("canceled").GetBoolean());

        var target = Path.Combine(desktop.DataDirectory, "Grüße.md");
        // The .. part is dropped from the suggestion, while .md is kept.
        Assert.Equal("Grüße.md", desktop.PageWithDialog(notes, Native("saveText", new { requestId = "md", text = "Grüße aus dem Tal", fileName = "../Grüße.md" }), "Save", target));
        RunningDesktop.Until(() => Result().GetProperty("requestId").GetString() == "md");
        Assert.True(Result().GetProperty("ok").GetBoolean());
        // The file holds exactly the UTF-8 bytes of the text; Encoding.UTF8.GetBytes adds no byte
        // order mark.
        Assert.Equal(Encoding.UTF8.GetBytes("Grüße aus dem Tal"), File.ReadAllBytes(target));

        // The page suggested .txt, but the .exe path picked in the dialog is refused after the
        // dialog, and nothing is written.
        desktop.PageWithDialog(notes, Native("saveText", new { requestId = "exe", text = "x", fileName = "Plan.txt" }), "Save", Path.Combine(desktop.DataDirectory, "Plan.exe"));
        RunningDesktop.Until(() => Result().GetProperty("requestId").GetString() == "exe");
        Assert.Equal("Bitte als Textdatei (.txt) oder Markdown (.md) speichern.", Result().GetProperty("error").GetString());
        Assert.False(File.Exists(Path.Combine(desktop.DataDirectory, "Plan.exe")));
    }

    [Fact]
    public void LauncherKeepsItsEntriesAndRefusesPathsWithoutADriveLetter()
    {
        using var desktop = new RunningDesktop();
        var context = desktop.Context;
        var id = Guid.NewGuid().ToString("N");
        // One entry with a drive-letter target; the store below reads it from launcher.json.
        File.WriteAllText(Path.Combine(desktop.DataDirectory, "launcher.json"),
            JsonSerializer.Serialize(new[] { new { Id = id, Name = "Rechner", Target = "C:\\Windows\\calc.exe", Arguments = "", WorkingDirectory = "C:\\Windows" } }));
        // The store was read at start, so a fresh one reads the file written above.
        typeof(DesktopContext).GetField("launchers", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(context, new LauncherStore(desktop.DataDirectory));
        desktop.Page(context.Dock, Native("widget", new { kind = "launcher" }));
        var launcher = context.Widgets["launcher"];
        JsonElement State() => desktop.LastSent("/widgets.html?kind=launcher", "launcher-state");

        desktop.Page(launcher, Native("getLauncherState"));
        var entry = Assert.Single(State().GetProperty("entries").EnumerateArray());
        // The entry is still listed, but flagged unavailable.
        Assert.True(entry.GetProperty("unavailable").GetBoolean());

        // Rename trims the surrounding spaces and removes the bell control character, and the new
        // name is saved to launcher.json.
        desktop.Page(launcher, Native("launcherRename", new { id, name = "  Taschen\u0007rechner " }));
        Assert.Equal("Taschenrechner", State().GetProperty("entries")[0].GetProperty("name").GetString());
        Assert.Contains("Taschenrechner", File.ReadAllText(Path.Combine(desktop.DataDirectory, "launcher.json")));

        // Under Mono a drive-letter path is made relative to the working folder, so its colon
        // counts as a special path.
        desktop.Page(launcher, Native("launcherOpen", new { id }));
        Assert.Equal("Netzlaufwerke und besondere Dateipfade sind nicht erlaubt.", State().GetProperty("error").GetString());

        var program = Path.Combine(desktop.DataDirectory, "Programm.exe");
        File.Copy(ProgramProcess.Built, program);
        // A drop of a real program file, copied from the built program, still gets the local-path
        // refusal.
        desktop.Page(launcher, Native("launcherDrop"), [new Microsoft.Web.WebView2.Core.CoreWebView2File(program)]);
        Assert.Equal("Nur lokale Dateipfade sind erlaubt.", State().GetProperty("error").GetString());
        // An empty drop list gets the count message instead, with its limit of 20.
        desktop.Page(launcher, Native("launcherDrop"), []);
        Assert.Equal("Bitte höchstens 20 echte lokale Programmdateien hineinziehen.", State().GetProperty("error").GetString());
        desktop.PageWithDialog(launcher, Native("launcherPick"), "Open", program);
        // The dialog's pick ends in the same refusal, so Until waits for that error after the
        // dialog.
        RunningDesktop.Until(() => State().GetProperty("error").GetString() == "Nur lokale Dateipfade sind erlaubt." && desktop.Sent().Count(item => item.Page == "/widgets.html?kind=launcher") > 0);

        // Another window cannot reach the launcher.
        desktop.Page(context.Dock, Native("launcherRemove", new { id }));
        // The dock's remove request changes nothing: the entry remains.
        Assert.Single(State().GetProperty("entries").EnumerateArray());
        desktop.Page(launcher, Native("launcherRemove", new { id }));
        Assert.Empty(State().GetProperty("entries").EnumerateArray());
        // Removal by the launcher itself empties the list, saves [] and clears the error.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(desktop.DataDirectory, "launcher.json")));
        Assert.Null(State().GetProperty("error").GetString());
    }

    [Fact]
    public void WheelOverTheDesktopReachesTheWallpaperAndOutsideTheWorkingAreaDoesNot()
    {
        using var desktop = new RunningDesktop();
        var context = desktop.Context;
        // Without UI Automation a hit on the icon list counts as an icon, so the icons are hidden
        // and the point hits the shell view behind them.
        var icons = NativeMethods.FindDesktopIcons();
        // ShowWindow with 0 hides the icon list; the finally block shows it again with 5.
        NativeMethods.ShowWindow(icons, 0);
        try
        {
            var observer = typeof(DesktopContext).GetField("wheelObserver", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(context)!;
            // The observer and its hook procedure are private; holding the delegate lets the test
            // call the hook directly with a built event instead of moving the mouse.
            var hook = (NativeMethods.LowLevelMouseProc)observer.GetType().GetField("procedure", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(observer)!;
            void Wheel(Point point, short delta)
            {
                // MSLLHOOKSTRUCT: the point, then mouseData with the delta in its high word.
                var data = Marshal.AllocHGlobal(32);
                // Zeroes the whole block, so the flags, time and extra-info fields are 0.
                Marshal.Copy(new byte[32], 0, data, 32);
                Marshal.WriteInt32(data, 0, point.X);
                Marshal.WriteInt32(data, 4, point.Y);
                // For -240 the shift puts -240 into the high word of mouseData.
                Marshal.WriteInt32(data, 8, delta << 16);
                // 0x020A is WM_MOUSEWHEEL and code 0 is an ordinary hook call; the block is freed
                // only after the call has returned.
                desktop.Ui(() => hook(0, 0x020A, data));
                Marshal.FreeHGlobal(data);
            }
            // The stand-in desktop knows no rectangle of the program's own windows, so the refused
            // point is one outside every working area, where a taskbar would be.
            var area = context.MonitorWorkingArea;
            // A point above and left of the working area is refused, so this +120 turn sends
            // nothing.
            Wheel(new Point(area.Left - 10, area.Top - 10), 120);
            // A point inside, near the bottom: -240 is two notches down, so the wallpaper page
            // gets delta -2.
            Wheel(new Point(area.Left + area.Width / 2, area.Bottom - 20), -240);
            bool WheelState((string Page, JsonElement Message) item) => item.Message.GetProperty("type").GetString() == "wheel-state";
            RunningDesktop.Until(() => desktop.Sent().Any(WheelState));
            // Exactly one wheel-state message in all, sent to the wallpaper's page.
            var sent = Assert.Single(desktop.Sent(), WheelState);
            Assert.Equal("/index.html?wallpaper=1", sent.Page);
            Assert.Equal(-2, sent.Message.GetProperty("delta").GetInt32());
        }
        finally { NativeMethods.ShowWindow(icons, 5); }
    }

    [Fact]
    public void InputCheckShowsTheDockOnTopAnswersOfflineAndQuitsWithItsDock()
    {
        // Program.DockQa is static, so the finally block clears it and later tests do not see it.
        Program.DockQa = true;
        try
        {
            using var desktop = new RunningDesktop();
            var context = desktop.Context;
            desktop.Page(context.Dock, Native("anonymousSignal", new { kind = "wink" }));
            // In the input check a signal is answered with offline at once.
            Assert.Equal("offline", desktop.LastSent("/dock.html", "signal-status").GetProperty("status").GetString());
            // The client does not start in the input check, so it keeps its first state.
            desktop.Page(context.Flyout, Native("anonymousState"));
            Assert.Equal("connecting", desktop.LastSent("/tray.html", "anonymous-state").GetProperty("value").GetString());
            var before = desktop.Sent().Count();
            // A signal from the wallpaper and an unknown kind from the dock send nothing at all.
            desktop.Page(context.Wallpaper, Native("anonymousSignal", new { kind = "wink" }));
            desktop.Page(context.Dock, Native("anonymousSignal", new { kind = "firework" }));
            Assert.Equal(before, desktop.Sent().Count());
            desktop.Page(context.Dock, Native("getState"));
            // getState answers with these three messages, in this order.
            Assert.Equal(["native-state", "anonymous-state", "world-direction"],
                desktop.Sent().Skip(before).Select(item => item.Message.GetProperty("type").GetString()));

            // The dock is a normal window at the top of the working area, the widgets open below it.
            var area = context.MonitorWorkingArea;
            RunningDesktop.Until(() => desktop.Ui(() => context.Dock.Top) == area.Top + 8, 5);
            // GetParent returning 0 shows that the dock has no parent window.
            Assert.Equal(0, NativeMethods.GetParent(desktop.Ui(() => context.Dock.Handle)));
            desktop.Page(context.Dock, Native("widget", new { kind = "notes" }));
            Assert.Equal(desktop.Ui(() => context.Dock.Bottom) + 8, desktop.Ui(() => context.Widgets["notes"].Top));
            desktop.Ui(() => { context.Dock.Close(); return true; });
            // Closing the dock ends the program.
            RunningDesktop.Until(() => desktop.Ended);
        }
        finally { Program.DockQa = false; }
    }
}
