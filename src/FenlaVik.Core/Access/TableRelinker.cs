using System.Text;
using System.Text.RegularExpressions;

namespace FenlaVik.Core.Access;

/// <summary>
/// Handles relinking Access front-end tables to a new backend location.
/// </summary>
public class TableRelinker
{
    /// <summary>
    /// Finds linked table connection strings by scanning the binary for ;DATABASE= patterns.
    /// </summary>
    public List<string> FindLinkedBackendPaths(string accessFilePath)
    {
        var bytes = File.ReadAllBytes(accessFilePath);
        // ASCII decoding keeps one char per byte, so string offsets match file offsets;
        // non-ASCII bytes become '?'.
        var text = Encoding.ASCII.GetString(bytes);

        // Access stores linked table connection strings as ;DATABASE=path
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in DatabasePathPattern.Matches(text))
        {
            // Trailing NULs and spaces are stripped before the control-character cut.
            var path = match.Groups[1].Value.Trim().TrimEnd('\0', ' ');
            // Stop at control characters
            var ctrlIdx = path.IndexOfAny(Enumerable.Range(0, 32).Select(i => (char)i).ToArray());
            // The match can run into binary data, so the path ends at the first control
            // character.
            if (ctrlIdx >= 0) path = path[..ctrlIdx];
            if (!string.IsNullOrEmpty(path))
                paths.Add(path);
        }

        return paths.ToList();
    }

    /// <summary>
    /// Generates a PowerShell script to open a front-end .accdb and relink all tables to a new backend.
    /// </summary>
    public string GenerateRelinkScript(string frontEndPath, string newBackendPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# FenlaVik Auto-Generated Table Relink Script");
        sb.AppendLine("# Run this in PowerShell on the target Windows machine");
        sb.AppendLine();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine();
        sb.AppendLine("# Close Access if running");
        // An open instance holds the file lock; errors from taskkill are discarded when Access is
        // not running.
        sb.AppendLine("taskkill /f /im MSACCESS.EXE 2>$null");
        sb.AppendLine("Start-Sleep -Seconds 2");
        sb.AppendLine();
        // PowerShell single-quoted strings escape a quote by doubling it.
        sb.AppendLine($"$frontEnd = '{frontEndPath.Replace("'", "''")}'");
        sb.AppendLine($"$newBackend = '{newBackendPath.Replace("'", "''")}'");
        sb.AppendLine();
        sb.AppendLine("Write-Host \"Opening database...\" -ForegroundColor Cyan");
        sb.AppendLine("$accApp = New-Object -ComObject Access.Application");
        sb.AppendLine("$accApp.OpenCurrentDatabase($frontEnd, $false)");
        sb.AppendLine();
        sb.AppendLine("$count = 0");
        sb.AppendLine("foreach ($tdf in $accApp.CurrentDb().TableDefs) {");
        // Only tables linked to an Access file are touched: their Connect string starts with ";" or
        // "MS Access;". Local tables have an empty Connect, and ODBC and other linked sources start
        // with their own type.
        sb.AppendLine("    if ($tdf.Connect -like '*DATABASE=*' -and ($tdf.Connect -split ';')[0] -in '', 'MS Access') {");
        sb.AppendLine("        $oldConnect = $tdf.Connect");
        // Only the DATABASE= part is replaced, so other options such as PWD= are kept.
        sb.AppendLine("        $tdf.Connect = ($oldConnect -split ';' | ForEach-Object { if ($_ -like 'DATABASE=*') { \"DATABASE=$newBackend\" } else { $_ } }) -join ';'");
        // The new Connect string takes effect only after RefreshLink.
        sb.AppendLine("        $tdf.RefreshLink()");
        sb.AppendLine("        $count++");
        sb.AppendLine("        Write-Host \"  Relinked: $($tdf.Name)\" -ForegroundColor Green");
        sb.AppendLine("        Write-Host \"    Old: $oldConnect\" -ForegroundColor DarkGray");
        sb.AppendLine("        Write-Host \"    New: $($tdf.Connect)\" -ForegroundColor DarkGray");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("$accApp.CloseCurrentDatabase()");
        sb.AppendLine("$accApp.Quit()");
        sb.AppendLine("[System.Runtime.InteropServices.Marshal]::ReleaseComObject($accApp) | Out-Null");
        sb.AppendLine();
        sb.AppendLine("Write-Host \"Done! Relinked $count tables.\" -ForegroundColor Cyan");

        return sb.ToString();
    }

    /// <summary>
    /// Attempts to relink tables by modifying the database file's connection strings directly.
    /// This replaces the ;DATABASE= path in Access's linked table definitions.
    /// Only works if the new path has the same length as the old one; otherwise a relink script is written.
    /// </summary>
    public RelinkResult RelinkInBinary(string accessFilePath, string oldBackendPath, string newBackendPath)
    {
        var result = new RelinkResult();

        // Same-length replacement keeps every later byte offset in the file unchanged.
        if (oldBackendPath.Length == newBackendPath.Length)
        {
            // Same length — direct binary replacement is safest
            try
            {
                var bytes = File.ReadAllBytes(accessFilePath);
                var text = Encoding.ASCII.GetString(bytes);

                if (text.Contains(oldBackendPath, StringComparison.OrdinalIgnoreCase))
                {
                    var oldBytes = Encoding.ASCII.GetBytes(oldBackendPath);
                    var newBytes = Encoding.ASCII.GetBytes(newBackendPath);

                    var count = 0;
                    // The scan overwrites in place, so matches that overlap a replacement are
                    // checked against the new bytes.
                    for (int i = 0; i <= bytes.Length - oldBytes.Length; i++)
                    {
                        if (MatchesAt(bytes, oldBytes, i))
                        {
                            // The count tracks occurrences replaced, which may differ from the
                            // number of linked tables.
                            Array.Copy(newBytes, 0, bytes, i, newBytes.Length);
                            count++;
                        }
                    }

                    if (count > 0)
                    {
                        // The file is only rewritten when at least one match was replaced.
                        File.WriteAllBytes(accessFilePath, bytes);
                        result.Success = true;
                        result.TablesRelinked = count;
                        result.Method = "Binary replacement (same-length paths)";
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the method still falls through to write the script.
                result.Error = ex.Message;
            }
        }

        // Fallback: Generate a script for manual relink in Access
        result.Success = false;
        // The message gives the reason the binary replacement was not made.
        result.Method = oldBackendPath.Length != newBackendPath.Length
            ? "Script generated (paths are different lengths — binary replacement not safe)"
            : result.Error != null
                ? $"Script generated (binary replacement failed: {result.Error})"
                : "Script generated (old backend path not found in the file)";
        result.ScriptPath = Path.Combine(Path.GetDirectoryName(accessFilePath) ?? "",
            Path.GetFileNameWithoutExtension(accessFilePath) + "-relink.ps1");
        var script = GenerateRelinkScript(accessFilePath, newBackendPath);
        // Any existing script with the same name is overwritten.
        File.WriteAllText(result.ScriptPath, script);

        return result;
    }

    /// <summary>
    /// The capture stops at a semicolon or double quote, which end the path inside a connection
    /// string.
    /// </summary>
    private static readonly Regex DatabasePathPattern = new(@";DATABASE=([^;""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static bool MatchesAt(byte[] haystack, byte[] needle, int offset)
    {
        for (int i = 0; i < needle.Length; i++)
        {
            // The comparison is byte-wise and ignores case, matching the Contains check above.
            if (char.ToLowerInvariant((char)haystack[offset + i]) != char.ToLowerInvariant((char)needle[i]))
                return false;
        }
        return true;
    }
}

public class RelinkResult
{
    public bool Success { get; set; }
    public int TablesRelinked { get; set; }
    public string Method { get; set; } = "";
    public string? ScriptPath { get; set; }
    public string? Error { get; set; }
}
