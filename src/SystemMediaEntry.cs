/*
 * Bundles a media snapshot with its artwork string as one immutable value.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Forms;
using Windows.Foundation;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace evveZo.Desktop;

/// <summary>
/// Record equality compares both members through their own Equals methods.
/// </summary>
internal sealed record SystemMediaEntry(MediaSnapshot Snapshot, string Artwork);
