/*
 * Reads the Windows global media transport sessions into a list of SystemMediaEntry snapshots and
 * sends skip and play/pause commands to them. Start obtains the session manager and hooks its
 * session-list and current-session events to Refresh. Refresh attaches per-session property
 * handlers once, maps each session through NowPlayingRules.Map, attaches cached or freshly read
 * artwork, publishes Entries and CurrentAppId, and then invokes the changed callback. A one-slot
 * semaphore lets only one Refresh pass run at a time. Command finds a session by app id, issues
 * the command and then triggers a refresh.
 */
using WinMedia = Windows.Media.Control;

namespace evveZo.Desktop;

/// <summary>
/// Windows media session read model. One manager plus one handler registration per session
/// (HashSet, insertion dedups), so each change is delivered once.
/// </summary>
internal sealed class SystemMediaWatcher : IDisposable {
	/// <summary>
	/// Only the first 12 sessions the manager returns are read on each pass; later ones get neither
	/// an entry nor handlers.
	/// </summary>
	private const int MaxSessions = 12;

	private readonly Action changed;
	private WinMedia.GlobalSystemMediaTransportControlsSessionManager? manager;
	private readonly HashSet<WinMedia.GlobalSystemMediaTransportControlsSession> subscribed = new();
	private readonly SemaphoreSlim refreshing = new(1, 1);
	private bool disposed;
	/// <summary>
	/// Set by callers that find the gate taken and checked in the finally block, so events that
	/// arrive during a pass cause at most one extra pass afterwards.
	/// </summary>
	private bool refreshAgain;

	internal IReadOnlyList<SystemMediaEntry> Entries { get; private set; } = Array.Empty<SystemMediaEntry>();
	internal string? CurrentAppId { get; private set; }
	internal string? Error { get; private set; }

	/// <summary>Windows also lists this process as a media session; it is skipped.</summary>
	private readonly string ownExecutable = Path.GetFileName(Environment.ProcessPath ?? "");

	/// <summary>Last thumbnail per app, keyed to the track key it was read for.</summary>
	private readonly Dictionary<string, (string TrackKey, string? DataUrl)> artwork = new();

	internal SystemMediaWatcher(Action changed) => this.changed = changed;

	internal async Task Start() {
		try {
			manager = await WinMedia.GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
			// The task returned by Refresh is discarded here, so the event handler does not wait
			// for the pass.
			manager.SessionsChanged += (_, _) => Refresh();
			manager.CurrentSessionChanged += (_, _) => Refresh();
			await Refresh();
		} catch (Exception exception) {
			Error = "Windows stellt hier keine Medieninformationen bereit.";
			Program.Log(exception);
		}
	}

	internal async Task Refresh() {
		if (disposed || manager == null) return;
		// WaitAsync(0) returns false at once when another pass holds the slot, so this call only
		// flags a rerun and never queues.
		if (!await refreshing.WaitAsync(0)) {
			refreshAgain = true;
			return;
		}
		// Cleared before any sessions are read, so events raised during this pass set the flag
		// again and are not lost.
		refreshAgain = false;
		try {
			// Every Map call receives this same instant.
			DateTimeOffset now = DateTimeOffset.UtcNow;
			List<WinMedia.GlobalSystemMediaTransportControlsSession> sessions = manager.GetSessions().ToList();
			string? currentId = manager.GetCurrentSession()?.SourceAppUserModelId;
			List<SystemMediaEntry> entries = new();
			foreach (WinMedia.GlobalSystemMediaTransportControlsSession session in sessions.Take(MaxSessions)) {
				string appId;
				// Reading the app id can throw; such a session is skipped before it is subscribed.
				try { appId = session.SourceAppUserModelId ?? ""; } catch { continue; }
				if (NowPlayingRules.IsOwnSession(appId, ownExecutable)) continue;
				// Add returns false for a session object already in the set, so its handlers are
				// attached only once.
				if (subscribed.Add(session)) {
					session.MediaPropertiesChanged += (_, _) => Refresh();
					session.PlaybackInfoChanged += (_, _) => Refresh();
					session.TimelinePropertiesChanged += (_, _) => Refresh();
				}
				try {
					WinMedia.GlobalSystemMediaTransportControlsSessionMediaProperties? properties = await session.TryGetMediaPropertiesAsync();
					WinMedia.GlobalSystemMediaTransportControlsSessionPlaybackInfo playback = session.GetPlaybackInfo();
					WinMedia.GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = session.GetTimelineProperties();
					WinMedia.GlobalSystemMediaTransportControlsSessionPlaybackControls controls = playback.Controls;
					MediaSnapshot? snapshot = NowPlayingRules.Map(new MediaSessionView {
						AppUserModelId = appId,
						Title = properties?.Title,
						Artist = properties?.Artist,
						AlbumTitle = properties?.AlbumTitle,
						AlbumArtist = properties?.AlbumArtist,
						PlaybackStatus = (int)playback.PlaybackStatus,
						StartTime = timeline.StartTime,
						EndTime = timeline.EndTime,
						Position = timeline.Position,
						LastUpdatedTime = timeline.LastUpdatedTime,
						IsPlayEnabled = controls.IsPlayEnabled,
						IsPauseEnabled = controls.IsPauseEnabled,
						IsPlayPauseToggleEnabled = controls.IsPlayPauseToggleEnabled,
						IsNextEnabled = controls.IsNextEnabled,
						IsPreviousEnabled = controls.IsPreviousEnabled,
						IsCurrent = appId == currentId
					}, now);
					// A null mapping leaves the session out of Entries, although its handlers stay
					// attached.
					if (snapshot is null) continue;
					string? artworkUrl = null;
					// The cache only hits when the stored track key equals the snapshot's current
					// TrackKey.
					if (artwork.TryGetValue(appId, out (string TrackKey, string? DataUrl) cached)
						&& cached.TrackKey == snapshot.TrackKey) {
						artworkUrl = cached.DataUrl;
					} else {
						artworkUrl = ArtworkCodec.ToDataUrl(await ReadThumbnail(properties?.Thumbnail));
						//Missing artwork is stored under an empty track key while the cache is small.
						if (artworkUrl != null || artwork.Count < 32) {
							// A miss is stored under "" and does not match on the next pass unless
							// TrackKey is itself empty. Once 32 apps are cached, misses are not
							// stored at all.
							artwork[appId] = (artworkUrl is null ? "" : snapshot.TrackKey, artworkUrl);
						}
					}
					// ArtworkKey is computed from the ASCII bytes of the data URL and stays null
					// when there is no artwork.
					entries.Add(new SystemMediaEntry(snapshot with {
						ArtworkKey = artworkUrl is null ? null : ArtworkCodec.Key(System.Text.Encoding.ASCII.GetBytes(artworkUrl))
					}, artworkUrl));
				} catch (Exception exception) when (exception is not OutOfMemoryException) {
					Program.Log(exception);
				}
			}
			//Drop handlers of sessions that have gone away.
			subscribed.RemoveWhere(old => !sessions.Contains(old));
			// The list is replaced as a whole, so readers see either the previous set of entries
			// or the new one.
			Entries = entries;
			CurrentAppId = currentId;
			Error = null;
			if (!disposed) changed();
		} catch (Exception exception) when (exception is not OutOfMemoryException) {
			Program.Log(exception);
		} finally {
			refreshing.Release();
			// The slot is released first so this rerun can take it, and the rerun is not awaited.
			if (refreshAgain && !disposed) Refresh();
		}
	}

	/// <summary>GSMTC thumbnails are native WinRT RandomAccessStreamReferences. Cap at 2 MB:
	/// one stream read buffers the whole image.</summary>
	private static async Task<byte[]?> ReadThumbnail(Windows.Storage.Streams.IRandomAccessStreamReference? reference) {
		if (reference is null) return null;
		using Windows.Storage.Streams.IRandomAccessStreamWithContentType stream = await reference.OpenReadAsync();
		// A 3 MB image or an empty stream yields null, which also keeps the uint and int casts
		// below in range.
		if (stream.Size > 2 * 1024 * 1024 || stream.Size == 0) return null;
		using Windows.Storage.Streams.DataReader reader = new(stream.GetInputStreamAt(0));
		// The buffer is sized by the byte count that LoadAsync reports, not by stream.Size.
		byte[] buffer = new byte[(int)await reader.LoadAsync((uint)stream.Size)];
		reader.ReadBytes(buffer);
		return buffer;
	}

	internal async Task<bool> Command(string? appId, string command) {
		if (manager == null) return false;
		WinMedia.GlobalSystemMediaTransportControlsSession? session = manager.GetSessions()
			.FirstOrDefault(s => s.SourceAppUserModelId == appId);
		if (session is null) return false;
		try {
			// An unrecognised command returns false, and the refresh in the finally block still
			// runs.
			return command switch {
				"next" => await session.TrySkipNextAsync(),
				"previous" => await session.TrySkipPreviousAsync(),
				"playPause" => await session.TryTogglePlayPauseAsync(),
				_ => false
			};
		} catch (Exception exception) when (exception is not OutOfMemoryException) {
			Program.Log(exception);
			return false;
		} finally {
			//Refresh so the shown controls follow the outcome.
			Refresh();
		}
	}

	public void Dispose() {
		// From here on, Refresh returns at its first check, so later session events do nothing and
		// changed is no longer invoked.
		disposed = true;
		subscribed.Clear();
		manager = null;
	}
}
