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

    /// <summary>
    /// Writes an .xls with the given number of sheets, each holding "hello" in A1.
    /// </summary>
    public string WriteXls(string name, int sheets = 1)
    {
        var workbook = new NPOI.HSSF.UserModel.HSSFWorkbook();
        for (int i = 0; i < sheets; i++)
            workbook.CreateSheet("Sheet" + (i + 1)).CreateRow(0).CreateCell(0).SetCellValue("hello");
        var path = File(name);
        using var fs = System.IO.File.Create(path);
        workbook.Write(fs);
        return path;
    }

    /// <summary>
    /// Writes a zip holding the given entries, as text.
    /// </summary>
    public string WriteZip(string name, params (string entry, string text)[] entries)
    {
        var path = File(name);
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        foreach (var (entry, text) in entries)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>
/// Where the stand-ins in stubs/ listen: run-tests.sh starts them and sets FENLAVIK_STUB_URL.
/// </summary>
public static class Stubs
{
    public static string Url => Environment.GetEnvironmentVariable("FENLAVIK_STUB_URL") ?? "http://127.0.0.1:5199";
}
