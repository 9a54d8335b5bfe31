/*
 * Keeps a list of at most 64 launchable programs, loaded from launcher.json at construction and
 * rewritten by Commit whenever Add, Remove or Rename changes it. Every entry passes Validate when
 * it is added and again before Open starts it, and State runs Validate again to flag unavailable
 * entries. Validate and ReadShortcut both rely on LocalPath to reject anything but an existing,
 * non-redirected local path. State also attaches an icon, built by IconFor and cached per entry
 * id.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace evveZo.Desktop;

sealed record LauncherEntry(string Id, string Name, string Target, string Arguments, string WorkingDirectory);

// Stores up to 64 user-selected Windows programs and shortcuts.
sealed partial class LauncherStore {
    /// <summary>
    /// Compared with the target's file name without extension, ignoring case, so PowerShell.exe is
    /// refused like powershell.exe.
    /// </summary>
    static readonly HashSet<string> Interpreters = new(StringComparer.OrdinalIgnoreCase) {
        "cmd", "powershell", "pwsh", "wscript", "cscript", "mshta", "rundll32", "regsvr32",
        "msiexec", "installutil", "regasm", "regsvcs", "msbuild", "python", "pythonw", "node",
        "deno", "bun", "java", "javaw", "wt", "WindowsTerminal", "bash", "sh", "wsl"
    };
    readonly string file;
    readonly List<LauncherEntry> entries = [];
    readonly Dictionary<string, string> icons = [];
    /// <summary>
    /// COM calls go through vtable slots by declaration position, so these members must keep this
    /// order, and only slots up to SetArguments are declared.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, IntPtr findData, uint flags);
        void GetIDList(out IntPtr id);
        void SetIDList(IntPtr id);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
    }

    /// <summary>
    /// Loading skips ids that are not 32-digit GUIDs, repeated ids, and anything past 64 entries,
    /// and it does not run Validate. An empty name makes CleanName throw, which ends loading with
    /// the entries read so far, as does any other error, which is only logged.
    /// </summary>
    internal LauncherStore(string directory) {
        file = Path.Combine(directory, "launcher.json");
        try {
            if (File.Exists(file) && new FileInfo(file).Length <= 262_144) {
                foreach (var item in JsonSerializer.Deserialize<List<LauncherEntry>>(File.ReadAllText(file)) ?? []) {
                    if (Guid.TryParseExact(item.Id, "N", out _) && entries.All(existing => existing.Id != item.Id)
                        && entries.Count < 64) entries.Add(item with { Name = CleanName(item.Name) });
                }
            }
        } catch (Exception error) { Program.Log(error); }
    }
    /// <summary>
    /// Validate runs on every call for each entry, so unavailable reflects the files as they are
    /// now.
    /// </summary>
    internal object State(string? error = null, string? info = null) => new {
        type = "launcher-state",
        entries = entries.Select(item => new { id = item.Id, name = item.Name, icon = IconFor(item), unavailable = IsUnavailable(item) }).ToArray(),
        error, info };
    static bool IsUnavailable(LauncherEntry item) {
        try { Validate(item); return false; } catch { return true; }
    }

    /// <summary>
    /// Any rejected path throws before Commit, so nothing from the batch is saved; only the first
    /// 20 paths are looked at.
    /// </summary>
    internal void Add(IEnumerable<string> paths) {
        var pending = new List<LauncherEntry>();
        foreach (var source in paths.Take(20)) {
            var path = LocalPath(source);
            var extension = Path.GetExtension(path);
            var target = path; var arguments = ""; var workingDirectory = Path.GetDirectoryName(path)!;
            if (extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)) {
                (target, arguments, workingDirectory) = ReadShortcut(path);
            } else if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Bitte ein lokales Programm (.exe) oder eine Programmverknüpfung (.lnk) auswählen.");
            }
            var item = new LauncherEntry(Guid.NewGuid().ToString("N"), CleanName(Path.GetFileNameWithoutExtension(path)), target, arguments, workingDirectory);
            Validate(item);
            // An entry with the same target, ignoring case, and identical arguments is dropped
            // silently, including duplicates within the batch.
            if (!entries.Concat(pending).Any(existing => existing.Target.Equals(item.Target, StringComparison.OrdinalIgnoreCase) && existing.Arguments == item.Arguments)) pending.Add(item);
        }
        // Counted after duplicates are removed: with 60 saved and 5 new distinct entries, 65
        // exceeds 64 and none are added.
        if (entries.Count + pending.Count > 64) throw new InvalidDataException("In der Ablage sind höchstens 64 Programme möglich.");
        Commit(entries.Concat(pending).ToList());
    }
    internal void Remove(string id) { Commit(entries.Where(item => item.Id != id).ToList()); icons.Remove(id); }
    internal void Rename(string id, string name) {
        var index = entries.FindIndex(item => item.Id == id);
        if (index < 0) throw new InvalidDataException("Dieser Eintrag ist nicht mehr in der Ablage.");
        var next = entries.ToList(); next[index] = entries[index] with { Name = CleanName(name) }; Commit(next);
    }
    /// <summary>
    /// The entry is checked again because its files may have changed since it was added; with
    /// dryRun it only reports false after that check.
    /// </summary>
    internal bool Open(string id, bool dryRun) {
        var item = entries.FirstOrDefault(item => item.Id == id) ?? throw new InvalidDataException("Dieser Eintrag ist nicht mehr in der Ablage.");
        Validate(item);
        if (dryRun) return false;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
            FileName = item.Target, Arguments = item.Arguments, WorkingDirectory = item.WorkingDirectory, UseShellExecute = false })?.Dispose();
        return true;
    }
    /// <summary>
    /// The full JSON is written to a temporary file before it takes launcher.json's name, and the
    /// in-memory list changes only once the write succeeds. The 262,144-byte limit matches the one
    /// the constructor loads.
    /// </summary>
    void Commit(List<LauncherEntry> next) {
        var json = JsonSerializer.Serialize(next);
        if (Encoding.UTF8.GetByteCount(json) > 262_144) throw new InvalidDataException("Die Ablage enthält zu umfangreiche Verknüpfungen.");
        var temp = file + ".tmp"; File.WriteAllText(temp, json); File.Move(temp, file, true);
        entries.Clear(); entries.AddRange(next);
    }
    /// <summary>
    /// Control characters are removed and the result trimmed, so "  Editor\t" becomes "Editor";
    /// null counts as empty.
    /// </summary>
    static string CleanName(string name) {
        var clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (clean.Length == 0) throw new InvalidDataException("Bitte einen Namen eingeben.");
        return clean.Length <= 80 ? clean : clean[..80];
    }
    /// <summary>
    /// Requires a drive letter followed by a slash, so relative and \\server paths fail before
    /// GetFullPath.
    /// </summary>
    internal static string LocalPath(string value, bool directory = false) {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32_760
            || !Regex.IsMatch(value, @"^[A-Za-z]:[\\/]")) throw new InvalidDataException("Nur lokale Dateipfade sind erlaubt.");
        var path = Path.GetFullPath(value);
        // A colon after the drive, as in C:\dir\app.exe:name, and mapped network drives are
        // refused.
        if (path.IndexOf(':', 2) >= 0 || new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network)
            throw new InvalidDataException("Netzlaufwerke und besondere Dateipfade sind nicht erlaubt.");
        var current = Path.GetPathRoot(path)!;
        // Every component from the root is checked, so a symbolic link or junction anywhere on the
        // path fails; a missing component throws from GetAttributes.
        foreach (var part in path[current.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
            current = Path.Combine(current, part);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Symbolische Dateiverweise und umgeleitete Ordner werden nicht unterstützt. Bitte das Programm an seinem ursprünglichen lokalen Speicherort auswählen.");
        }
        if (directory ? !Directory.Exists(path) : !File.Exists(path)) throw new FileNotFoundException("Die lokale Datei ist nicht mehr vorhanden.");
        return path;
    }
    internal static void Validate(LauncherEntry item) {
        var target = LocalPath(item.Target);
        if (!Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase) || Interpreters.Contains(Path.GetFileNameWithoutExtension(target)))
            throw new InvalidDataException("Skripte und Befehlsinterpreter werden in dieser Ablage nicht gestartet.");
        // Rejects scheme-like tokens such as https:, double backslashes, interpreter names and
        // script extensions. "/config C:\cfg\a.ini" passes because the lookahead skips drive
        // letters.
        if (item.Arguments.Length > 8192 || item.Arguments.Any(char.IsControl)
            || Regex.IsMatch(item.Arguments, "(?i)(?:(?<![a-z0-9+.-])(?![a-z]:[\\\\/])[a-z][a-z0-9+.-]*:|\\\\\\\\|(?:powershell|cmd|wscript|cscript)\\s|\\.(?:ps1|cmd|bat|vbs|js|hta|url)(?:[\\s\"']|$))"))
            throw new InvalidDataException("Diese Verknüpfung enthält nicht unterstützte URL-, Netzwerk- oder Skriptargumente.");
        LocalPath(item.WorkingDirectory, true);
        using var stream = File.OpenRead(target);
        using var reader = new BinaryReader(stream);
        // Checks the MZ signature, the PE header offset stored at byte 60, and the PE signature
        // there.
        if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("Die Datei ist kein gültiges Windows-Programm.");
        stream.Position = 60;
        var offset = reader.ReadInt32(); if (offset < 64 || offset > stream.Length - 4) throw new InvalidDataException("Die Programmdatei ist beschädigt.");
        stream.Position = offset; if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException("Die Datei ist kein Windows-Programm.");
    }
    /// <summary>
    /// The target and working directory come back with environment variables expanded and pass
    /// through LocalPath. An empty working directory becomes the target's folder, and the COM
    /// object is released even on failure.
    /// </summary>
    static (string Target, string Arguments, string WorkingDirectory) ReadShortcut(string path) {
        var link = (IShellLinkW)new ShellLink();
        try {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Load(path, 0);
            var target = new StringBuilder(32_768); var arguments = new StringBuilder(32_768); var directory = new StringBuilder(32_768);
            link.GetPath(target, target.Capacity, IntPtr.Zero, 4); link.GetArguments(arguments, arguments.Capacity); link.GetWorkingDirectory(directory, directory.Capacity);
            var resolved = LocalPath(Environment.ExpandEnvironmentVariables(target.ToString()));
            return (resolved, arguments.ToString(), directory.Length == 0 ? Path.GetDirectoryName(resolved)! : LocalPath(Environment.ExpandEnvironmentVariables(directory.ToString()), true));
        } finally { Marshal.FinalReleaseComObject(link); }
    }
    /// <summary>
    /// Entries failing Validate, and any extraction error, get the application icon. Whatever is
    /// produced stays cached until Remove.
    /// </summary>
    string IconFor(LauncherEntry item) {
        if (icons.TryGetValue(item.Id, out var cached)) return cached;
        using var png = new MemoryStream();
        try {
            Validate(item);
            using var extracted = Icon.ExtractAssociatedIcon(item.Target);
            using var bitmap = (extracted ?? Program.AppIcon).ToBitmap(); bitmap.Save(png, ImageFormat.Png);
        } catch {
            using var fallback = Program.AppIcon.ToBitmap(); fallback.Save(png, ImageFormat.Png);
        }
        return icons[item.Id] = "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }
}
