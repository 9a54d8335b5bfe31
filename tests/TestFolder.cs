namespace evveZo.Desktop.Tests;

/// <summary>A fresh folder under the temporary directory, removed again on dispose.</summary>
internal sealed class TestFolder : IDisposable
{
    internal string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evvezo-tests", Guid.NewGuid().ToString("N"));

    internal TestFolder() => Directory.CreateDirectory(Path);

    internal string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
