namespace evveZo.Desktop;

/// <summary>
/// Files are written beside their target and moved over it, so a reader sees the old or the new
/// content, never a partly written file.
/// </summary>
internal static class AtomicFiles
{
    internal static void Write(string path, Action<Stream> write)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Writes an unpacked asset only when the file is missing or its bytes differ.
    /// </summary>
    internal static void EnsureAsset(string path, Stream source)
    {
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        var bytes = buffer.ToArray();
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        Write(path, stream => stream.Write(bytes, 0, bytes.Length));
    }
}
