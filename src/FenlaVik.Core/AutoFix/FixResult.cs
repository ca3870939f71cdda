namespace FenlaVik.Core.AutoFix;

/// <summary>
/// One rewrite made by a fix rule; OriginalValue and NewValue name what was replaced and with what.
/// </summary>
public class FixResult
{
    public bool Applied { get; set; }
    public string? Description { get; set; }
    public string? OriginalValue { get; set; }
    public string? NewValue { get; set; }
}
