/*
 * Finds legacy ActiveX class names in VBA source text, reports each as a CompatibilityIssue, and
 * rewrites those that have an MSForms replacement. Scan makes three passes over the text:
 * declarations and New expressions, quoted class names after OLEObject or Control, then a plain
 * substring search for every table key. All three passes share one set, so each class is reported
 * at most once per call. Fix does not depend on Scan having run; it walks the same table and
 * replaces names directly. All matching ignores case.
 */
using FenlaVik.Core.Models;
using System.Text.RegularExpressions;

namespace FenlaVik.Core.AutoFix;

/// <summary>
/// Scans for legacy ActiveX controls (MSComctlLib, Threed, MSWinsck, MSCommLib, etc.)
/// and suggests modern alternatives, replacing them with an MSForms equivalent
/// where one exists.
/// </summary>
public class ActiveXControlMapper : IAutoFixRule
{
    public string Name => "ActiveX Control Mapper";

    // --- Known ActiveX classes mapped to replacements ---
    private static readonly Dictionary<string, ControlMapping> KnownControls = new(StringComparer.OrdinalIgnoreCase)
    {
        // Microsoft Common Controls (MSComctlLib) — 32-bit only
        ["MSComctlLib.TreeView"] = new("TreeView", null, "MSComctlLib.TreeView is 32-bit only. Replace with Microsoft TreeView Control 6.0 (SP6) or use a .NET UserControl."),
        ["MSComctlLib.ListView"] = new("ListView", null, "MSComctlLib.ListView is 32-bit only. Replace with ListView from MSComctlLib 6.0 SP6 or use .NET equivalent."),
        ["MSComctlLib.Toolbar"] = new("Toolbar", null, "MSComctlLib.Toolbar is 32-bit only. Use Ribbon XML or a .NET toolbar control."),
        ["MSComctlLib.StatusBar"] = new("StatusBar", null, "MSComctlLib.StatusBar is 32-bit only. Use a Label control or StatusStrip equivalent."),
        ["MSComctlLib.ProgressBar"] = new("ProgressBar", "MSForms.Label", "Can simulate ProgressBar with a Label control and width manipulation."),
        ["MSComctlLib.ImageList"] = new("ImageList", null, "ImageList is 32-bit only. Store images directly or use a collection."),
        ["MSComctlLib.TabStrip"] = new("TabStrip", "MSForms.MultiPage", "Replace TabStrip with MultiPage control (built-in to MSForms)."),
        ["MSComctlLib.Slider"] = new("Slider", "MSForms.ScrollBar", "Replace Slider with ScrollBar control."),

        // Common Dialog — 32-bit only
        ["MSComDlg.CommonDialog"] = new("CommonDialog", null, "MSComDlg.CommonDialog is 32-bit only. Use Application.FileDialog or Application.GetOpenFilename instead."),

        // Threed controls
        ["Threed.SSPanel"] = new("SSPanel", "MSForms.Frame", "Replace Threed SSPanel with Frame control."),
        ["Threed.SSCommand"] = new("SSCommand", "MSForms.CommandButton", "Replace Threed SSCommand with CommandButton."),
        ["Threed.SSCheck"] = new("SSCheck", "MSForms.CheckBox", "Replace Threed SSCheck with CheckBox."),
        ["Threed.SSOption"] = new("SSOption", "MSForms.OptionButton", "Replace Threed SSOption with OptionButton."),
        ["Threed.SSFrame"] = new("SSFrame", "MSForms.Frame", "Replace Threed SSFrame with Frame control."),

        // Other common 32-bit ActiveX
        ["MSCAL.Calendar"] = new("Calendar", null, "Calendar control removed in Office 2010+. Use a DatePicker or custom calendar form."),
        ["RICHTEXT.RichTextCtrl"] = new("RichTextBox", "MSForms.TextBox", "RichText control is 32-bit only. Use TextBox for basic text, or embed a browser control for rich text."),
        ["MSComCtl2.Animation"] = new("Animation", null, "Animation control is 32-bit only. Use Image control with GIF or programmatic animation."),
        ["MSComCtl2.UpDown"] = new("UpDown", "MSForms.SpinButton", "Replace UpDown with SpinButton control."),
        ["MSComCtl2.MonthView"] = new("MonthView", null, "MonthView is 32-bit only. Use a custom calendar form or DateTimePicker alternative."),
        ["MSComCtl2.DTPicker"] = new("DateTimePicker", null, "DTPicker is 32-bit only. Use a TextBox with date validation or custom date picker form."),
        ["MSWinsck.Winsock"] = new("Winsock", null, "Winsock control is 32-bit only. Use WinHTTP, XMLHTTP, or .NET networking instead."),
        ["MSCommLib.MSComm"] = new("MSComm", null, "MSComm control is 32-bit only. No direct VBA replacement — use .NET System.IO.Ports."),
    };

    // --- Detection patterns ---
    // Dim obj As MSComctlLib.TreeView
    // Set obj = New MSComctlLib.TreeView
    // Dim obj As Threed.SSPanel
    private static readonly Regex ControlReferencePattern = new(
        @"(?:Dim|Set|As|New)\s+([\w]+\.[\w]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Quoted class name following OLEObject or Control
    private static readonly Regex TypeLibPattern = new(
        @"(?:OLEObject|Control).*?""([\w]+\.[\w]+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns issues in the order the controls were first found. Text with no known names gives an
    /// empty list.
    /// </summary>
    public List<CompatibilityIssue> Scan(string vbaCode, string moduleName)
    {
        var issues = new List<CompatibilityIssue>();
        // Shared by all three passes, so a control that both patterns catch is still reported only
        // once.
        var foundControls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match m in ControlReferencePattern.Matches(vbaCode))
            CheckControl(m.Groups[1].Value, moduleName, issues, foundControls);

        foreach (Match m in TypeLibPattern.Matches(vbaCode))
            CheckControl(m.Groups[1].Value, moduleName, issues, foundControls);

        // Check known control names appearing anywhere in the code
        foreach (var (control, _) in KnownControls)
        {
            if (foundControls.Contains(control)) continue;
            if (vbaCode.Contains(control, StringComparison.OrdinalIgnoreCase))
                CheckControl(control, moduleName, issues, foundControls);
        }

        return issues;
    }

    /// <summary>
    /// Each mapping runs on the text already changed by the earlier ones, in table order. The
    /// result holds one FixResult per table entry that changed something, not one per occurrence.
    /// Without any matches, fixedCode equals the input and the list is empty.
    /// </summary>
    public List<FixResult> Fix(string vbaCode, out string fixedCode)
    {
        var results = new List<FixResult>();
        fixedCode = vbaCode;

        foreach (var (control, mapping) in KnownControls)
        {
            // Entries without a replacement, such as Winsock or CommonDialog, are reported by Scan
            // but never rewritten.
            if (mapping.Replacement == null) continue;

            // Regex.Escape keeps the dots literal, so every occurrence of "Threed.SSCommand"
            // becomes "MSForms.CommandButton", including occurrences in comments and strings.
            if (fixedCode.Contains(control, StringComparison.OrdinalIgnoreCase))
            {
                var original = fixedCode;
                // Replace every occurrence of the control name with its replacement
                fixedCode = Regex.Replace(
                    fixedCode,
                    Regex.Escape(control),
                    mapping.Replacement,
                    RegexOptions.IgnoreCase);

                if (fixedCode != original)
                {
                    results.Add(new FixResult
                    {
                        Applied = true,
                        Description = $"Replaced {mapping.ControlName} with {mapping.Replacement}",
                        OriginalValue = control,
                        NewValue = mapping.Replacement
                    });
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Adds an issue only for known ids that this scan has not seen yet. Anything else returns
    /// without changing the list or the set.
    /// </summary>
    private static void CheckControl(
        string controlId,
        string moduleName,
        List<CompatibilityIssue> issues,
        HashSet<string> foundControls)
    {
        if (!KnownControls.TryGetValue(controlId, out var mapping)) return;
        // HashSet.Add returns false for an id already present, which ends the call.
        if (!foundControls.Add(controlId)) return; // avoid duplicates

        issues.Add(new CompatibilityIssue
        {
            Description = $"Module '{moduleName}': Uses {mapping.ControlName} ({controlId}) — {(mapping.Replacement != null ? "replacement available" : "no direct replacement")}",
            Severity = mapping.Replacement != null ? IssueSeverity.Warning : IssueSeverity.Critical,
            Component = "ActiveX Controls",
            Suggestion = mapping.Suggestion,
            AutoFixable = mapping.Replacement != null
        });
    }

    /// <summary>
    /// ControlName is the short display name; Replacement is the text Fix writes in place of the
    /// key, or null.
    /// </summary>
    private record ControlMapping(string ControlName, string? Replacement, string? Suggestion);
}
