/*
 * Exercises the Excel provider's Scan, AutoFix and Convert on legacy .xls files, macro-enabled
 * .xlsm archives, a plain .xlsx and a file that is not a workbook. Each test first builds its
 * input in a temporary directory, either by copying stored test data, by writing a workbook with
 * NPOI's HSSF model, or by zipping a single part. It then calls the provider and checks the issue
 * list, the result message or the file that was written. Convert output is reopened with the Open
 * XML SDK and run through its validator, so the checks cover both schema validity and what
 * survived the conversion. Passwords reach the provider only through its Passwords store.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using FenlaVik.Core.Models;
using FenlaVik.Core.Providers;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace FenlaVik.Core.Tests;

/// <summary>
/// Covers the VBA module findings and a Convert round trip built to touch most features a
/// conversion has to carry over.
/// </summary>
public class ExcelProviderTests
{
    [Fact]
    public void Scan_of_an_xls_with_a_vba_project_reports_controls_under_the_module_name()
    {
        using var dir = new TempDir();
        var xls = dir.CopyTestData("vba-module.xls");

        var issues = new ExcelProvider().Scan(xls).Issues;

        // A .xls carrying a VBA project draws a Format warning on top of the control findings.
        Assert.Contains(issues, i => i.Component == "Format" && i.Severity == IssueSeverity.Warning);
        var controls = issues.Where(i => i.Component == "ActiveX Controls").ToList();
        // The test data holds exactly two control references, and both must be attributed to
        // Module1 through the description prefix.
        Assert.Equal(2, controls.Count);
        Assert.All(controls, i => Assert.StartsWith("Module 'Module1'", i.Description));
        // TreeView is rated Critical and TabStrip is the auto-fixable one, which is why the
        // AutoFix test below counts exactly one fix.
        Assert.Contains(controls, i => i.Description.Contains("MSComctlLib.TreeView") && i.Severity == IssueSeverity.Critical);
        Assert.Contains(controls, i => i.Description.Contains("MSComctlLib.TabStrip") && i.AutoFixable);
    }

    [Fact]
    public void AutoFix_of_an_xls_with_a_vba_project_lists_the_fix_under_the_module()
    {
        using var dir = new TempDir();
        var xls = dir.CopyTestData("vba-module.xls");

        var result = new ExcelProvider().AutoFix(xls, dir.File("out"));

        Assert.True(result.Success);
        // The report name comes from the input name, so vba-module.xls gives
        // vba-module-autofix-report.md inside the output folder.
        Assert.Equal(dir.File("out/vba-module-autofix-report.md"), result.OutputPath);
        // On success the summary still travels in ErrorMessage, and the count of 1 matches the
        // single auto-fixable TabStrip that Scan reported.
        Assert.Equal("1 fixes applied — see auto-fix report", result.ErrorMessage);
        var report = File.ReadAllText(result.OutputPath!);
        // Line endings are normalised so the heading-then-bullet match holds whatever newline the
        // report writer used.
        Assert.Contains("## Module: Module1\n- Replaced TabStrip with MSForms.MultiPage: `MSComctlLib.TabStrip` -> `MSForms.MultiPage`", report.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Convert_writes_a_valid_xlsx_that_keeps_the_workbook()
    {
        using var dir = new TempDir();
        var xls = dir.File("book.xls");
        // The source workbook is built in memory so that every feature checked after conversion is
        // known exactly.
        var wb = new HSSFWorkbook();
        var sheet = wb.CreateSheet("Data");
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue("Name");
        header.CreateCell(1).SetCellValue("Weight");
        var row = sheet.CreateRow(1);
        row.CreateCell(0).SetCellValue("Apple");
        row.CreateCell(1).SetCellValue(1.5);
        // Both true and false are written so the output can be checked for 1 and 0.
        row.CreateCell(2).SetCellValue(true);
        row.CreateCell(3).SetCellValue(false);
        row.CreateCell(4).SetCellFormula("B2*2");
        var style = wb.CreateCellStyle();
        var font = wb.CreateFont();
        font.IsBold = true;
        style.SetFont(font);
        style.FillForegroundColor = HSSFColor.Yellow.Index;
        style.FillPattern = FillPattern.SolidForeground;
        // A custom number format, which has to land at id 164 or above in the converted
        // stylesheet.
        style.DataFormat = wb.CreateDataFormat().GetFormat("0.000 \"kg\"");
        row.GetCell(1).CellStyle = style;
        // Width is given in 1/256 character units, so 20 * 256 should come back as a column width
        // of 20.
        sheet.SetColumnWidth(0, 20 * 256);
        // Zero-based row 3 and columns 0 to 2 become A4:C4 in the output.
        sheet.AddMergedRegion(new CellRangeAddress(3, 3, 0, 2));
        sheet.SetAutoFilter(new CellRangeAddress(0, 1, 0, 1));
        // Freezes the first row, so the pane's top-left cell becomes A2.
        sheet.CreateFreezePane(0, 1);
        var comment = sheet.CreateDrawingPatriarch().CreateCellComment(new HSSFClientAnchor(0, 0, 0, 0, 2, 0, 4, 3));
        comment.String = new HSSFRichTextString("checked");
        comment.Author = "Ann";
        row.GetCell(0).CellComment = comment;
        // Three link kinds are set: the URL and file links must become relationship targets, while
        // the in-document link must become a Location on the hyperlink element.
        header.GetCell(0).Hyperlink = new HSSFHyperlink(HyperlinkType.Url) { Address = "https://example.com/" };
        header.GetCell(1).Hyperlink = new HSSFHyperlink(HyperlinkType.Document) { Address = "'Hidden'!A1" };
        row.GetCell(2).Hyperlink = new HSSFHyperlink(HyperlinkType.File) { Address = "other.xls" };
        var validations = sheet.GetDataValidationHelper();
        // The validations cover rows 2–6 of columns F and G, and the output is expected to keep
        // them in the order List then Whole.
        sheet.AddValidationData(validations.CreateValidation(
            validations.CreateExplicitListConstraint(new[] { "kg", "lb" }), new CellRangeAddressList(1, 5, 5, 5)));
        sheet.AddValidationData(validations.CreateValidation(
            validations.CreateintConstraint(OperatorType.GREATER_THAN, "10", null), new CellRangeAddressList(1, 5, 6, 6)));
        wb.CreateSheet("Hidden").CreateRow(0).CreateCell(0).SetCellValue("x");
        // Sheet index 1 is the Hidden sheet, and the output must keep its hidden state.
        wb.SetSheetHidden(1, SheetState.Hidden);
        using (var fs = File.Create(xls)) wb.Write(fs);

        var result = new ExcelProvider().Convert(xls, dir.File("out"));

        Assert.True(result.Success, result.ErrorMessage);
        using var doc = SpreadsheetDocument.Open(result.OutputPath!, false);
        // An empty validator result means the package conforms to the Open XML schema.
        Assert.Empty(new OpenXmlValidator().Validate(doc));
        var sheets = doc.WorkbookPart!.Workbook.Sheets!.Elements<Sheet>().ToList();
        Assert.Equal(new[] { "Data", "Hidden" }, sheets.Select(s => s.Name!.Value));
        Assert.Equal(SheetStateValues.Hidden, sheets[1].State!.Value);
        var part = (WorksheetPart)doc.WorkbookPart.GetPartById(sheets[0].Id!);
        // Cells are keyed by A1-style reference for direct lookup; ToDictionary would throw if a
        // reference appeared twice.
        var cells = part.Worksheet.Descendants<Cell>().ToDictionary(c => c.CellReference!.Value!);
        Assert.Equal("Apple", cells["A2"].CellValue!.Text);
        Assert.Equal("1.5", cells["B2"].CellValue!.Text);
        Assert.Equal(CellValues.Boolean, cells["C2"].DataType!.Value);
        Assert.Equal(new[] { "1", "0" }, new[] { cells["C2"].CellValue!.Text, cells["D2"].CellValue!.Text });
        Assert.Equal("B2*2", cells["E2"].CellFormula!.Text);
        // StyleIndex points into the stylesheet's CellFormats list, and the format found there
        // must apply both the fill and the bold font.
        var format = (CellFormat)doc.WorkbookPart.WorkbookStylesPart!.Stylesheet.CellFormats!.ElementAt((int)cells["B2"].StyleIndex!.Value);
        Assert.True(format.ApplyFill!.Value && format.ApplyFont!.Value && format.NumberFormatId!.Value >= 164);
        Assert.Equal("A4:C4", part.Worksheet.Descendants<MergeCell>().Single().Reference!.Value);
        Assert.Equal("A1:B2", part.Worksheet.Descendants<AutoFilter>().Single().Reference!.Value);
        Assert.Equal("A2", part.Worksheet.Descendants<Pane>().Single().TopLeftCell!.Value);
        Assert.Equal(20, part.Worksheet.Descendants<Column>().Single(c => c.Min!.Value == 1).Width!.Value);
        Assert.Equal("checked", part.WorksheetCommentsPart!.Comments.Descendants<Comment>().Single().InnerText);
        // Only external links appear as relationships, in the order the cells were linked; the
        // in-document link is absent from this list.
        Assert.Equal(new[] { "https://example.com/", "other.xls" }, part.HyperlinkRelationships.Select(r => r.Uri.ToString()));
        Assert.Equal("'Hidden'!A1", part.Worksheet.Descendants<Hyperlink>().Single(h => h.Reference == "B1").Location!.Value);
        var validationsOut = part.Worksheet.Descendants<DataValidation>().ToList();
        Assert.Equal(new[] { DataValidationValues.List, DataValidationValues.Whole }, validationsOut.Select(v => v.Type!.Value));
        Assert.Equal(DataValidationOperatorValues.GreaterThan, validationsOut[1].Operator!.Value);
    }
}

/// <summary>
/// Edge cases for Scan and AutoFix: structure and reference findings, .xlsm macro parts, a workbook
/// without VBA, unreadable input and password protection.
/// </summary>
public class ExcelProviderScanTests
{
    [Fact]
    public void Scan_of_an_xls_flags_many_sheets_and_names_that_refer_to_another_workbook()
    {
        using var dir = new TempDir();
        // 21 sheets is enough to draw the complex-workbook finding asserted below.
        var path = dir.WriteXls("big.xls", sheets: 21);
        var workbook = new HSSFWorkbook(File.OpenRead(path));
        var other = new HSSFWorkbook();
        other.CreateSheet("Sheet1");
        // The external workbook is linked before the name is created, so the name's formula can
        // refer to [Other.xls].
        workbook.LinkExternalWorkbook("Other.xls", other);
        var name = workbook.CreateName();
        name.NameName = "Rates";
        name.RefersToFormula = "[Other.xls]Sheet1!$A$1";
        using (var fs = File.Create(path)) workbook.Write(fs);

        var issues = new ExcelProvider().Scan(path).Issues;

        Assert.Contains(issues, i => i.Component == "References" && i.Description.Contains("'Rates'"));
        Assert.Contains(issues, i => i.Component == "Structure" && i.Description == "Complex workbook with 21 sheets");
    }

    [Fact]
    public void Scan_and_AutoFix_of_an_xlsm_read_the_vba_project()
    {
        using var dir = new TempDir();
        // The .xlsm contains only a vbaProject.bin part, with the two control references embedded
        // as plain text between null bytes.
        var xlsm = dir.WriteZip("macros.xlsm", ("xl/vbaProject.bin", "\0\u0001Set tv = CreateObject(\"MSComctlLib.TreeView\")\0Set ts = New MSComctlLib.TabStrip\0"));
        var provider = new ExcelProvider();

        var issues = provider.Scan(xlsm).Issues;

        Assert.Contains(issues, i => i.Component == "Format" && i.Description.StartsWith("Macro-enabled .xlsm"));
        // With no module names to read from that part, findings are attributed to 'VBA Project'.
        Assert.Contains(issues, i => i.Description.StartsWith("Module 'VBA Project': Uses TreeView"));

        var result = provider.AutoFix(xlsm, dir.File("out"));

        Assert.True(result.Success);
        // Only the TabStrip counts as a fix; TreeView is reported but left in place.
        Assert.Equal("1 fixes applied — see auto-fix report", result.ErrorMessage);
        Assert.Contains("## Module: VBA Project", File.ReadAllText(dir.File("out/macros-autofix-report.md")));
    }

    [Fact]
    public void AutoFix_of_an_xlsx_without_vba_has_nothing_to_do()
    {
        using var dir = new TempDir();
        // A zip holding only a workbook part and no vbaProject.bin.
        var xlsx = dir.WriteZip("plain.xlsx", ("xl/workbook.xml", "<workbook/>"));

        var result = new ExcelProvider().AutoFix(xlsx, dir.File("out"));

        Assert.True(result.Success);
        Assert.Equal("No VBA modules found — nothing to auto-fix", result.ErrorMessage);
        // When there is nothing to fix, OutputPath points back at the input rather than at a
        // report.
        Assert.Equal(xlsx, result.OutputPath);
    }

    [Fact]
    public void Scan_of_a_file_that_is_not_a_workbook_reports_it_as_possibly_corrupted()
    {
        using var dir = new TempDir();
        var path = dir.File("broken.xls");
        File.WriteAllText(path, "not a workbook");

        // A read failure yields exactly one Critical issue instead of an exception.
        var issue = Assert.Single(new ExcelProvider().Scan(path).Issues);

        Assert.Equal(IssueSeverity.Critical, issue.Severity);
        Assert.StartsWith("Failed to scan file: ", issue.Description);
        Assert.Equal("File may be corrupted. Try opening manually first.", issue.Suggestion);
    }

    [Fact]
    public void A_protected_xls_needs_its_password_from_the_store()
    {
        using var dir = new TempDir();
        var xls = dir.CopyTestData("protected.xls");

        // Without a stored password the scan stops at a single Critical issue.
        var locked = Assert.Single(new ExcelProvider().Scan(xls).Issues);
        Assert.Equal(IssueSeverity.Critical, locked.Severity);
        Assert.StartsWith("File is password-protected.", locked.Suggestion);

        var passwords = new FilePasswordStore();
        // The password is stored under the bare file name, while the scan is given the full path.
        passwords.SetPassword("protected.xls", "pw123");
        var provider = new ExcelProvider { Passwords = passwords };

        Assert.DoesNotContain(provider.Scan(xls).Issues, i => i.Severity == IssueSeverity.Critical);
        var result = provider.Convert(xls, dir.File("out"));
        Assert.True(result.Success, result.ErrorMessage);
        using var doc = SpreadsheetDocument.Open(result.OutputPath!, false);
        var cells = doc.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Cell>().ToList();
        // The unlocked sheet holds two cells whose values come out as the text 'secret' and '42'.
        Assert.Equal(new[] { "secret", "42" }, cells.Select(c => c.CellValue!.Text));
    }
}
