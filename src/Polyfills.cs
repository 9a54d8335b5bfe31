// Newer .NET members that the Polyfill package does not bring to net48 (or brings in a form that
// names the Mono runtime as the program), as C# 14 extension members so that the calling lines
// stay as written.
using System.Diagnostics;
using System.Net;
using System.Reflection;

namespace evveZo.Desktop
{
    internal static class NetPolyfills
    {
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;

        extension(Environment)
        {
            internal static int ProcessId => Process.GetCurrentProcess().Id;

            /// <summary>
            /// The program's own file. Under Mono the process is the runtime, so the entry assembly
            /// names the program instead.
            /// </summary>
            internal static string? ProcessPath => !OnMono
                ? Process.GetCurrentProcess().MainModule?.FileName
                : Assembly.GetEntryAssembly()?.Location;

            /// <summary>Milliseconds of the timestamp, whole seconds apart so that a fast counter cannot overflow.</summary>
            internal static long TickCount64
            {
                get
                {
                    var timestamp = Stopwatch.GetTimestamp();
                    return timestamp / Stopwatch.Frequency * 1000 + timestamp % Stopwatch.Frequency * 1000 / Stopwatch.Frequency;
                }
            }
        }

        extension(Process process)
        {
            /// <summary>
            /// The start time in UTC ticks. Mono derives StartTime from the uptime at each call, so
            /// it differs between calls; there it is read from the kernel's start tick and boot time.
            /// </summary>
            internal long StartedTicks => !OnMono || !File.Exists($"/proc/{process.Id}/stat")
                ? process.StartTime.ToUniversalTime().Ticks
                : DateTimeOffset.FromUnixTimeSeconds(long.Parse(File.ReadAllLines("/proc/stat").First(line => line.StartsWith("btime ")).Substring(6))).UtcTicks
                    + long.Parse(File.ReadAllText($"/proc/{process.Id}/stat").Split(')').Last().Split(' ')[20]) * TimeSpan.TicksPerSecond / 100;

            /// <summary>
            /// The program file the process runs. Under Mono the main module is the runtime, so the
            /// program is the first argument after the runtime's own options.
            /// </summary>
            internal string? MainFile => !OnMono || !File.Exists($"/proc/{process.Id}/cmdline")
                ? process.MainModule?.FileName
                : File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').Skip(1).FirstOrDefault(argument => !argument.StartsWith("-"));

            /// <summary>
            /// Waits for the exit of a process that need not be this one's child. Mono's WaitForExit
            /// returns at once for such a process, so there HasExited is polled.
            /// </summary>
            internal bool AwaitExit(int milliseconds = Timeout.Infinite)
            {
                if (!OnMono) return process.WaitForExit(milliseconds);
                var deadline = Environment.TickCount64 + milliseconds;
                while (!process.HasExited)
                {
                    if (milliseconds != Timeout.Infinite && Environment.TickCount64 >= deadline) return false;
                    Thread.Sleep(25);
                }
                return true;
            }
        }

        extension(double)
        {
            internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(DecompressionMethods)
        {
            internal static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        extension(Application)
        {
            /// <summary>net48 reads its DPI awareness from App.config (DpiAwareness) with app.manifest's Windows 10 entry.</summary>
            internal static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Collections.Generic
{
    /// <summary>A read-only view of a set; a HashSet converts to it.</summary>
    internal sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
    {
        public int Count => set.Count;
        public bool Contains(T item) => set.Contains(item);
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    }
}
