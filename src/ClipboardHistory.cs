/*
 * Keeps a history of copied texts, newest first, in one file whose bytes pass through the protect
 * and unprotect delegates (ClipboardProtection by default). The constructor loads and filters the
 * file. Any failure there sets loadFailed, which reports the history as paused and blocks Record,
 * SetPaused and Remove until Clear saves a fresh document. All state after construction sits
 * behind gate. Every change builds a new immutable ClipboardDocument and goes through Commit,
 * which swaps it in only after the write succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace evveZo.Desktop
{
    internal sealed record ClipboardItem(string Id, string Text, string AppName, string AppKey, long CopiedAt);

    internal sealed record ClipboardDocument(bool Paused, ClipboardItem[] Items);

    internal sealed class ClipboardHistory
    {
        internal const int MaximumItems = 50;
        internal const int MaximumTextBytes = 16384;
        internal const int MaximumStorageBytes = 1048576;
        /// <summary>
        /// The protected form may exceed the plain storage cap by up to 16384 bytes. Both loading
        /// and Commit enforce this.
        /// </summary>
        const int MaximumProtectedBytes = MaximumStorageBytes + 16384;

        readonly string path;
        readonly Func<byte[], byte[]> protect;
        readonly Func<byte[], byte[]> unprotect;
        readonly object gate = new object();
        /// <summary>
        /// Once set, the stored file is left as it is; only a successful Clear resets this flag.
        /// </summary>
        bool loadFailed;
        ClipboardDocument document = new ClipboardDocument(false, Array.Empty<ClipboardItem>());

        internal string Error { get; private set; }

        internal bool Paused
        {
            get { lock (gate) return document.Paused || loadFailed; }
        }

        internal int Count
        {
            get { lock (gate) return document.Items.Length; }
        }

        internal ClipboardHistory(string directory, Func<byte[], byte[]> protect = null, Func<byte[], byte[]> unprotect = null)
        {
            path = Path.Combine(directory, "clipboard-history.dat");
            this.protect = protect ?? ClipboardProtection.Protect;
            this.unprotect = unprotect ?? ClipboardProtection.Unprotect;
            if (!File.Exists(path)) return;
            try
            {
                using var stream = File.OpenRead(path);
                // The size is checked before the buffer is allocated, so a huge file fails without
                // being read into memory.
                if (stream.Length > MaximumProtectedBytes) throw new InvalidDataException();
                var cipher = new byte[(int)stream.Length];
                stream.ReadExactly(cipher);
                var plain = this.unprotect(cipher);
                try
                {
                    if (plain.Length > MaximumStorageBytes) throw new InvalidDataException();
                    var loaded = JsonSerializer.Deserialize<ClipboardDocument>(plain) ?? throw new InvalidDataException();
                    var ids = new HashSet<string>();
                    var texts = new HashSet<string>();
                    // Items keep their file order and are dropped when the Id is not 32 hex digits
                    // (Guid "N" format), when the text is invalid, when CopiedAt is not positive,
                    // or when the id or text repeats an earlier one. At most 50 remain, and source
                    // names and keys are cleaned again.
                    document = new ClipboardDocument(loaded.Paused, (loaded.Items ?? Array.Empty<ClipboardItem>())
                        .Where(item => item != null && Guid.TryParseExact(item.Id, "N", out _) && ValidText(item.Text) && item.CopiedAt > 0 && ids.Add(item.Id) && texts.Add(Fingerprint(item.Text)))
                        .Take(MaximumItems)
                        .Select(item => item with { AppName = SourceName(item.AppName), AppKey = SourceKey(item.AppKey) })
                        .ToArray());
                }
                finally
                {
                    // The decrypted plaintext is wiped even when parsing throws.
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
            catch
            {
                loadFailed = true;
                Error = "Der gespeicherte Verlauf konnte nicht geöffnet werden. Er bleibt erhalten. Mit „Alles löschen“ kannst du einen neuen Verlauf beginnen.";
            }
        }

        internal static bool ValidText(string text) =>
            !string.IsNullOrWhiteSpace(text) && !text.Contains('\0') && Encoding.UTF8.GetByteCount(text) <= MaximumTextBytes;

        static string Fingerprint(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        internal static string SourceName(string name)
        {
            // Names holding a backslash, slash or colon become the fallback. Otherwise control
            // characters are removed and the first 80 remaining characters are trimmed, so
            // "\tNotepad " becomes "Notepad".
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) return "Unbekannte App";
            var cleaned = new string(name.Where(c => !char.IsControl(c)).Take(80).ToArray()).Trim();
            return cleaned.Length != 0 ? cleaned : "Unbekannte App";
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters; anything else, null included, becomes
        /// "unknown".
        /// </summary>
        internal static string SourceKey(string key) =>
            key != null && Regex.IsMatch(key, @"\A[a-f0-9]{64}\z") ? key : "unknown";

        internal object Summary()
        {
            lock (gate)
                return new { count = document.Items.Length, paused = document.Paused || loadFailed };
        }

        internal object State(string info = null)
        {
            lock (gate)
            {
                return new
                {
                    type = "clipboard-state",
                    items = document.Items.Select(item => new { id = item.Id, text = item.Text, appName = item.AppName, appKey = item.AppKey, copiedAt = item.CopiedAt }).ToArray(),
                    count = document.Items.Length,
                    paused = document.Paused || loadFailed,
                    unavailable = loadFailed,
                    error = Error,
                    info
                };
            }
        }

        /// <summary>
        /// Returns false without writing when paused, when the history is unavailable, when the
        /// text is invalid or when the timestamp is not positive.
        /// </summary>
        internal bool Record(string text, string appName, string appKey, long copiedAt)
        {
            lock (gate)
            {
                if (document.Paused || loadFailed || !ValidText(text) || copiedAt <= 0) return false;
                var fingerprint = Fingerprint(text);
                // Text that is already stored keeps its id and moves to the front with the new
                // source and time. So 50 items never grow past 50 through repeats; when the text
                // is new, the oldest item is dropped.
                var existing = document.Items.FirstOrDefault(a => Fingerprint(a.Text) == fingerprint);
                var item = new ClipboardItem(existing?.Id ?? Guid.NewGuid().ToString("N"), text, SourceName(appName), SourceKey(appKey), copiedAt);
                return Commit(new ClipboardDocument(false, new[] { item }.Concat(document.Items.Where(value => value.Id != item.Id)).Take(MaximumItems).ToArray()));
            }
        }

        internal ClipboardItem Find(string id)
        {
            lock (gate)
                return document.Items.FirstOrDefault(item => item.Id == id);
        }

        internal void SetPaused(bool value)
        {
            lock (gate)
            {
                // Does nothing while the history is unavailable, so the stored file is left as it
                // is.
                if (!loadFailed) Commit(document with { Paused = value });
            }
        }

        internal void Remove(string id)
        {
            lock (gate)
            {
                if (!loadFailed) Commit(document with { Items = document.Items.Where(item => item.Id != id).ToArray() });
            }
        }

        internal void Clear()
        {
            lock (gate)
            {
                // The pause flag is carried over, and an unavailable history stays paused after
                // its reset. The file is overwritten only here.
                if (Commit(new ClipboardDocument(document.Paused || loadFailed, Array.Empty<ClipboardItem>())))
                    loadFailed = false;
            }
        }

        internal void ReportError(string error)
        {
            lock (gate) Error = error;
        }

        /// <summary>
        /// Callers hold gate. On failure the in-memory document and the file are left as they were,
        /// and Error explains why.
        /// </summary>
        bool Commit(ClipboardDocument next)
        {
            byte[] bytes = null;
            try
            {
                bytes = JsonSerializer.SerializeToUtf8Bytes(next);
                // Drops the oldest items one at a time until the JSON fits within 1 MiB, wiping
                // each rejected buffer. An empty list is written even if it is still too large.
                while (bytes.Length > MaximumStorageBytes && next.Items.Length != 0)
                {
                    CryptographicOperations.ZeroMemory(bytes);
                    next = next with { Items = next.Items[..^1] };
                    bytes = JsonSerializer.SerializeToUtf8Bytes(next);
                }
                var cipher = protect(bytes);
                if (cipher.Length > MaximumProtectedBytes) throw new InvalidDataException();
                AtomicFiles.Write(path, stream => stream.Write(cipher));
                // The document is swapped only after the write returns, so memory never runs ahead
                // of the file.
                document = next;
                Error = null;
                return true;
            }
            catch
            {
                Error = "Der lokale Verlauf konnte nicht gespeichert werden. Vorhandene Einträge bleiben erhalten.";
                return false;
            }
            finally
            {
                if (bytes != null) CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }
}
