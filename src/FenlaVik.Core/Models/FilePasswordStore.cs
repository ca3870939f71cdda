/*
 * Keeps passwords in memory, keyed only by file name and ignoring case, so "a/Book.xls" and
 * "b/book.xls" share one entry.
 */
namespace FenlaVik.Core.Models;

public class FilePasswordStore
{
    private readonly Dictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);

    public void SetPassword(string filePath, string password)
    {
        // Setting a password again for the same name replaces the earlier one.
        _passwords[Path.GetFileName(filePath)] = password;
    }

    public string? GetPassword(string filePath)
    {
        _passwords.TryGetValue(Path.GetFileName(filePath), out var pw);
        return pw;
    }

    public bool HasPassword(string filePath) => _passwords.ContainsKey(Path.GetFileName(filePath));

    public int Count => _passwords.Count;
}
