/*
 * Declares a clipboard access contract, a byte-array protect and unprotect contract, and several
 * enums and a record that serve as plain values.
 */
namespace evveZo.Desktop;

internal interface IClipboardPort : IDisposable {
    uint Sequence { get; }
    bool TryRead(out ClipboardCapture? value);
    bool Copy(string text);
}

internal interface ISecretProtector {
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

internal enum WindowKind { Wallpaper, Tray, Dock, Widget, Card, Menu }
internal enum NotchEdge { Top, Bottom, Left, Right }

internal enum MediaSource { Local, System, SpotifyAccount }
internal enum MediaStatus { Stopped, Paused, Playing }
internal enum SpotifyOutcome { Ok, NotLinked, Expired, PremiumRequired, Forbidden, NoDevice, RateLimited, Failed }

/// <summary>
/// Record equality compares Text, AppName and AppKey together.
/// </summary>
internal sealed record ClipboardCapture(string Text, string AppName, string AppKey);
