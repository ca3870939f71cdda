namespace FenlaVik.Core.Tests;

/// <summary>
/// A fresh folder under the system temp folder, removed on Dispose.
/// </summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fenlavik-test-" + Guid.NewGuid())).FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Copies a file from the tests' TestData folder into this folder.
    /// </summary>
    public string CopyTestData(string name, string? asName = null)
    {
        var dest = File(asName ?? name);
        System.IO.File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "TestData", name), dest, true);
        return dest;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}
