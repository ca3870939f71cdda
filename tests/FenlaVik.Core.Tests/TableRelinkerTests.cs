/*
 * Checks TableRelinker on small ASCII files named front.accdb. It finds backend paths after
 * ;DATABASE= and rewrites them in place only when the new path has the same length; otherwise it
 * writes a script.
 */
using System.Text;
using FenlaVik.Core.Access;

namespace FenlaVik.Core.Tests;

public class TableRelinkerTests
{
    private readonly TableRelinker _relinker = new();

    private static string WriteFront(TempDir dir, string content)
    {
        var path = dir.File("front.accdb");
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(content));
        return path;
    }

    [Fact]
    public void FindLinkedBackendPaths_cuts_at_control_characters_and_gives_each_path_once()
    {
        using var dir = new TempDir();
        var front = WriteFront(dir, "\0;DATABASE=C:\\a\\one.mdb\u0002junk\0;database=C:\\A\\ONE.mdb\0;DATABASE=D:\\two.accdb;PWD=x");

        var paths = _relinker.FindLinkedBackendPaths(front);

        Assert.Equal(new[] { @"C:\a\one.mdb", @"D:\two.accdb" }, paths);
    }

    [Fact]
    public void RelinkInBinary_rewrites_same_length_paths_in_place()
    {
        using var dir = new TempDir();
        var front = WriteFront(dir, ";DATABASE=C:\\old\\db.mdb\0;DATABASE=C:\\OLD\\DB.MDB\0");

        // Both paths are 13 characters, so bytes are swapped without moving anything, and the
        // uppercase copy matches too, which gives 2.
        var result = _relinker.RelinkInBinary(front, @"C:\old\db.mdb", @"C:\new\db.mdb");

        Assert.True(result.Success);
        Assert.Equal(2, result.TablesRelinked);
        Assert.Equal(";DATABASE=C:\\new\\db.mdb\0;DATABASE=C:\\new\\db.mdb\0", File.ReadAllText(front));
    }

    [Fact]
    public void RelinkInBinary_writes_a_script_and_says_why_when_it_cannot_replace()
    {
        using var dir = new TempDir();
        const string content = ";DATABASE=C:\\old\\db.mdb\0";
        var front = WriteFront(dir, content);

        // C:\old\db.accdb is two characters longer than C:\old\db.mdb, the same gap
        // AccessProvider.Convert meets when it points a .mdb backend at .accdb. A PowerShell
        // script is therefore written beside the file instead, and the file is left untouched.
        var longer = _relinker.RelinkInBinary(front, @"C:\old\db.mdb", @"C:\old\db.accdb");

        Assert.False(longer.Success);
        Assert.Contains("different lengths", longer.Method);
        Assert.Equal(dir.File("front-relink.ps1"), longer.ScriptPath);
        Assert.Contains("$newBackend = 'C:\\old\\db.accdb'", File.ReadAllText(longer.ScriptPath!));
        Assert.Equal(content, File.ReadAllText(front));

        var missing = _relinker.RelinkInBinary(front, @"C:\xyz\db.mdb", @"C:\new\db.mdb");

        Assert.False(missing.Success);
        Assert.Equal("Script generated (old backend path not found in the file)", missing.Method);
        Assert.Equal(content, File.ReadAllText(front));
    }
}
