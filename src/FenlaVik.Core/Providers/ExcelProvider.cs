/*
 * Checks Excel workbooks for compatibility problems, turns legacy binary .xls workbooks into
 * .xlsx, and writes a report of VBA fixes. Scan, Convert and AutoFix each branch on the file
 * extension. A .xls file is read through NPOI's HSSF model, and .xlsx and .xlsm files are read
 * through the OpenXML SDK or as zip archives. VBA text reaches the shared AutoFixEngine in one of
 * three ways: modules decoded from the MS-OVBA dir and module streams, printable context around
 * known keywords in xl/vbaProject.bin, or the same keyword search over the raw file bytes.
 * Conversion builds one deduplicated stylesheet first, then writes each sheet's rows and cells,
 * then adds filters, merges, validations, comments, hyperlinks and frozen panes in the order the
 * worksheet schema requires.
 */
using System.Buffers.Binary;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using FenlaVik.Core.AutoFix;
using FenlaVik.Core.Models;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace FenlaVik.Core.Providers;

/// <summary>
/// Provider for .xls, .xlsx and .xlsm files. One instance holds a single AutoFixEngine and an
/// optional password store, and the store is read each time a legacy workbook is opened.
/// </summary>
public class ExcelProvider : IFileFormatProvider
{
    /// <summary>
    /// Extensions are compared case-insensitively against Path.GetExtension, so "Report.XLSX" is
    /// accepted. A path with no extension yields an empty string and is rejected.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xls", ".xlsx", ".xlsm"
    };

    /// <summary>
    /// Every VBA text this class extracts goes to this engine, through ScanVba when scanning and
    /// through FixVba when fixing.
    /// </summary>
    private readonly AutoFixEngine _autoFixEngine;

    /// <summary>
    /// Optional per-file passwords. If a legacy workbook is password-protected,
    /// the password from this store is used when the file is opened.
    /// </summary>
    public FilePasswordStore? Passwords { get; set; }

    /// <summary>
    /// The parameterless constructor uses the engine's default rule set. The second constructor
    /// takes an engine supplied by the caller.
    /// </summary>
    public ExcelProvider() : this(AutoFixEngine.CreateDefault()) { }
    public ExcelProvider(AutoFixEngine autoFixEngine) => _autoFixEngine = autoFixEngine;

    public string Name => "Excel";

    /// <summary>
    /// Only the extension is checked. The file's contents are not opened here.
    /// </summary>
    public bool CanHandle(string filePath) =>
        SupportedExtensions.Contains(Path.GetExtension(filePath));

    /// <summary>
    /// Only the exact extension ".xls" selects the HSSF route. Both .xlsx and .xlsm take the zip or
    /// OpenXML code paths.
    /// </summary>
    private static bool IsLegacyXls(string filePath) =>
        Path.GetExtension(filePath).Equals(".xls", StringComparison.OrdinalIgnoreCase);

    // =====================
    //  SCAN
    // =====================

    public ScanResult Scan(string filePath)
    {
        // The result is created before the try block. A file that fails part way still returns its
        // path, any issues already added, and one critical issue describing the failure.
        var result = new ScanResult { FilePath = filePath };

        try
        {
            if (IsLegacyXls(filePath))
            {
                ScanLegacyXls(filePath, result);
            }
            else
            {
                ScanModernExcel(filePath, result);
            }
        }
        catch (Exception ex)
        {
            // The password hint depends only on the exception text. A message that mentions
            // password, encrypt or NPOI's Biff8EncryptionKey is treated as an encrypted workbook,
            // so the suggestion points to the password list instead of to corruption.
            var isPassword = ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                          || ex.Message.Contains("encrypt", StringComparison.OrdinalIgnoreCase)
                          || ex.Message.Contains("Biff8EncryptionKey", StringComparison.OrdinalIgnoreCase);
            result.Issues.Add(new CompatibilityIssue
            {
                Description = $"Failed to scan file: {ex.Message}",
                Severity = IssueSeverity.Critical,
                Component = "File",
                Suggestion = isPassword
                    ? "File is password-protected. Enter the file password in the password list and re-run."
                    : "File may be corrupted. Try opening manually first.",
                AutoFixable = false
            });
        }

        return result;
    }

    /// <summary>
    /// Reports the format, external named ranges, the sheet count and VBA issues. The file is
    /// opened through OpenWorkbook, so a protected file with no stored password throws here, and
    /// Scan turns that exception into a critical issue.
    /// </summary>
    private void ScanLegacyXls(string filePath, ScanResult result)
    {
        var workbook = OpenWorkbook(filePath);

        // This warning is added to any workbook with at least one sheet, whether or not it
        // actually contains a VBA project.
        if (workbook.NumberOfSheets > 0)
        {
            result.Issues.Add(new CompatibilityIssue
            {
                Description = "Legacy .xls format detected — may contain VBA macros requiring review",
                Severity = IssueSeverity.Warning,
                Component = "Format",
                Suggestion = "After conversion, open in modern Excel and check VBA editor (Alt+F11) for broken references",
                AutoFixable = false
            });
        }

        // Named ranges are checked by position, from 0 to NumberOfNames - 1.
        for (int i = 0; i < workbook.NumberOfNames; i++)
        {
            var name = workbook.GetNameAt(i);
            // A '[' in a name's formula counts as a link into another workbook, as in
            // "[Other.xls]Sheet1!$A$1". A name whose formula is null fails the == true test and is
            // skipped.
            if (name.RefersToFormula?.Contains("[") == true)
            {
                result.Issues.Add(new CompatibilityIssue
                {
                    Description = $"External reference found in named range '{name.NameName}'",
                    Severity = IssueSeverity.Warning,
                    Component = "References",
                    Suggestion = "Verify external links still resolve after migration",
                    AutoFixable = false
                });
            }
        }

        // The threshold is strict, so 21 or more sheets add the informational note and exactly 20
        // do not. Modern files use the same threshold.
        if (workbook.NumberOfSheets > 20)
        {
            result.Issues.Add(new CompatibilityIssue
            {
                Description = $"Complex workbook with {workbook.NumberOfSheets} sheets",
                Severity = IssueSeverity.Info,
                Component = "Structure",
                Suggestion = "Manual review recommended for complex workbooks",
                AutoFixable = false
            });
        }

        // Decoded module source is tried first. Each module is scanned under its own name, so
        // every issue identifies the module it came from.
        var modules = ExtractVbaModules(workbook);

        foreach (var (moduleName, vbaCode) in modules)
        {
            var issues = _autoFixEngine.ScanVba(vbaCode, moduleName);
            result.Issues.AddRange(issues);
        }

        // Fallback binary scan if no VBA modules found
        if (modules.Count == 0)
        {
            // If no modules decode, the raw file bytes are searched for known keywords instead.
            // All hits are scanned together as one module named "Binary Scan".
            var vbaCode = ExtractVbaStringsFromBinary(filePath);
            if (!string.IsNullOrEmpty(vbaCode))
            {
                var issues = _autoFixEngine.ScanVba(vbaCode, "Binary Scan");
                result.Issues.AddRange(issues);
            }
        }
    }

    /// <summary>
    /// Modern files always get one informational format issue first. Next, .xlsm files have their
    /// VBA keyword context scanned. Last, the sheet count is read with the OpenXML SDK.
    /// </summary>
    private void ScanModernExcel(string filePath, ScanResult result)
    {
        var ext = Path.GetExtension(filePath);
        // Only the .xlsm extension enables the VBA search below. A .xlsx file gets the format note
        // and the sheet count only.
        var isXlsm = ext.Equals(".xlsm", StringComparison.OrdinalIgnoreCase);

        result.Issues.Add(new CompatibilityIssue
        {
            Description = isXlsm
                ? "Macro-enabled .xlsm format — scanning VBA for compatibility issues"
                : "Modern .xlsx format — scanning for compatibility issues",
            Severity = IssueSeverity.Info,
            Component = "Format",
            Suggestion = isXlsm
                ? "Check VBA editor (Alt+F11) for broken references after review"
                : "Format is current — reviewing for deprecated features",
            AutoFixable = false
        });

        // Extract VBA from xlsm
        if (isXlsm)
        {
            // This text is keyword context taken from the vbaProject.bin part, not decoded module
            // source, so every hit is reported under the single name "VBA Project".
            var vbaCode = ExtractVbaFromXlsm(filePath);
            if (!string.IsNullOrEmpty(vbaCode))
            {
                var issues = _autoFixEngine.ScanVba(vbaCode, "VBA Project");
                result.Issues.AddRange(issues);
            }
        }

        // Complexity check via OOXML
        try
        {
            // The file is opened read-only. Any failure to parse the package is caught by the
            // empty catch, so an unreadable package still returns the format and VBA issues
            // collected above.
            using var doc = SpreadsheetDocument.Open(filePath, false);
            var workbookPart = doc.WorkbookPart;
            if (workbookPart?.Workbook?.Sheets != null)
            {
                // Count() counts the child elements of the Sheets element, which is one per sheet
                // entry in the workbook.
                int sheetCount = workbookPart.Workbook.Sheets.Count();
                if (sheetCount > 20)
                {
                    result.Issues.Add(new CompatibilityIssue
                    {
                        Description = $"Complex workbook with {sheetCount} sheets",
                        Severity = IssueSeverity.Info,
                        Component = "Structure",
                        Suggestion = "Manual review recommended for complex workbooks",
                        AutoFixable = false
                    });
                }
            }
        }
        catch { }
    }

    // =====================
    //  VBA EXTRACTION
    // =====================

    private static string? ExtractVbaFromXlsm(string filePath)
    {
        // Reads the xl/vbaProject.bin entry of the zip package and returns printable context
        // around known keywords, one line per hit. A missing entry, an unreadable archive and a
        // search with no hits all return null.
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(filePath);
            // A package without this entry has no VBA project to search, and the method returns
            // null.
            var vbaEntry = zip.GetEntry("xl/vbaProject.bin");
            if (vbaEntry == null) return null;

            using var stream = vbaEntry.Open();
            using var ms = new MemoryStream();
            // The entry's stream is copied into memory so the whole part can be searched as one
            // array.
            stream.CopyTo(ms);
            var bytes = ms.ToArray();

            // Scan for source code strings
            var code = Encoding.ASCII.GetString(bytes);

            var patterns = new[]
            {
                "CreateObject", "Declare Function", "Declare Sub",
                "DAO.DBEngine", "ADODB.Connection", "ADODB.Recordset",
                "MSComctlLib", "MSComDlg", "Application.FileSearch",
                "Application.Assistant", "CommandBars", "SmartTags",
                "Microsoft.Jet.OLEDB.4.0", "Scripting.FileSystemObject",
                "Lib \"kernel32\"", "Lib \"user32\"", "Lib \"advapi32\""
            };

            // Results are grouped by pattern, not by position in the file. All hits for the first
            // pattern come first, then all hits for the next.
            var sb = new StringBuilder();
            foreach (var pattern in patterns)
            {
                int idx = 0;
                // The search finds every occurrence and ignores case. It resumes just past each
                // match, so windows around hits that are close together overlap, and the same text
                // can appear on more than one line.
                while ((idx = code.IndexOf(pattern, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    // The window begins up to 80 characters before the hit and spans up to 300
                    // characters. In a 1000-character text, a hit at index 50 takes characters 0
                    // to 299, and a hit at index 900 takes 820 to 999.
                    int start = Math.Max(0, idx - 80);
                    int len = Math.Min(300, code.Length - start);
                    var context = code.Substring(start, len);
                    // Only characters 32 to 126 are kept. NUL padding, tabs and line breaks are
                    // dropped, so each hit fits on one line of output.
                    context = new string(context.Where(c => c >= 32 && c < 127).ToArray());
                    sb.AppendLine(context);
                    idx += pattern.Length;
                }
            }

            // Trim turns a result that is only whitespace into an empty string. Empty is then
            // returned as null, so callers only need to test for null or empty.
            var result = sb.ToString().Trim();
            return string.IsNullOrEmpty(result) ? null : result;
        }
        catch
        {
            return null;
        }
    }

    // =====================
    //  CONVERT
    // =====================

    public ConversionResult Convert(string filePath, string outputDirectory)
    {
        // Anything that is not .xls is copied unchanged. This branch runs outside the try, so an
        // exception from creating the directory or copying reaches the caller instead of a failed
        // result.
        if (!IsLegacyXls(filePath))
        {
            // Just copy modern Excel files (xlsx/xlsm already modern)
            Directory.CreateDirectory(outputDirectory);
            var dest = Path.Combine(outputDirectory, Path.GetFileName(filePath));
            // When the output directory is the source file's own folder, the file would be copied
            // onto itself, so the copy is skipped. The comparison ignores case.
            if (!string.Equals(filePath, dest, StringComparison.OrdinalIgnoreCase))
                File.Copy(filePath, dest, overwrite: true);

            // Success is true, but ErrorMessage still holds an informational note. A non-empty
            // ErrorMessage on its own does not mean the conversion failed.
            return new ConversionResult
            {
                Success = true,
                OutputPath = dest,
                ErrorMessage = "Modern format — no conversion needed. Scanning for VBA compatibility issues."
            };
        }

        try
        {
            Directory.CreateDirectory(outputDirectory);
            // The output keeps the base name and always ends in .xlsx, so "Q1.xls" becomes
            // "Q1.xlsx" in the output directory.
            var outputPath = Path.Combine(outputDirectory,
                Path.GetFileNameWithoutExtension(filePath) + ".xlsx");

            // The workbook is opened through OpenWorkbook, so a stored password is applied here
            // just as it is during scanning.
            var hssfWorkbook = OpenWorkbook(filePath);

            using var spreadsheet = SpreadsheetDocument.Create(outputPath, SpreadsheetDocumentType.Workbook);
            var workbookPart = spreadsheet.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            // The styles part is created and filled once for the whole workbook, before any sheet
            // is written. Every cell below looks up its StyleIndex in the map this step returns.
            var stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();

            // Build the stylesheet and map each HSSF cell style to its OOXML cell format.
            var stylesIndexMap = BuildStylesheet(hssfWorkbook, stylesPart);

            // Each loop pass adds one entry to Sheets, which points at that pass's worksheet part
            // by relationship id.
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());

            for (int i = 0; i < hssfWorkbook.NumberOfSheets; i++)
            {
                var hssfSheet = hssfWorkbook.GetSheetAt(i);
                // Each HSSF sheet gets its own worksheet part, added to the workbook part in sheet
                // order.
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();

                var sheetData = new SheetData();

                // Column widths
                var cols = TransferColumnWidths(hssfSheet);
                // The cols element must come before sheetData in a worksheet, so both are passed
                // to the constructor together. A sheet whose columns all have default widths gets
                // no cols element.
                worksheetPart.Worksheet = cols != null
                    ? new Worksheet(cols, sheetData)
                    : new Worksheet(sheetData);

                // SheetId counts from 1 in HSSF sheet order, so the third sheet (i = 2) gets
                // SheetId 3. The name is copied unchanged.
                var sheet = new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = (uint)(i + 1),
                    Name = hssfSheet.SheetName
                };

                // Hidden is tested first, so a sheet that reports both states is written as
                // Hidden. Visible sheets leave State unset.
                if (hssfWorkbook.IsSheetHidden(i))
                    sheet.State = SheetStateValues.Hidden;
                else if (hssfWorkbook.IsSheetVeryHidden(i))
                    sheet.State = SheetStateValues.VeryHidden;

                sheets.Append(sheet);

                // FirstRowNum and LastRowNum are zero-based and inclusive. Rows missing between
                // them come back as null and are skipped, so only rows that exist in the source
                // are written.
                for (int row = hssfSheet.FirstRowNum; row <= hssfSheet.LastRowNum; row++)
                {
                    var hssfRow = hssfSheet.GetRow(row);
                    if (hssfRow == null) continue;

                    // OOXML row indices start at 1, so HSSF row 0 becomes RowIndex 1 and row 9
                    // becomes 10.
                    var outputRow = new Row
                    {
                        RowIndex = (uint)(row + 1)
                    };

                    // Row height
                    if (hssfRow.Height != hssfSheet.DefaultRowHeight)
                    {
                        // The comparison uses HSSF's raw height units, but the value written is
                        // HeightInPoints. Only rows that differ from the sheet default get an
                        // explicit height with CustomHeight set.
                        outputRow.Height = hssfRow.HeightInPoints;
                        outputRow.CustomHeight = true;
                    }

                    // The row is appended before its cells are built. Cells appended to outputRow
                    // later still end up inside this row.
                    sheetData.Append(outputRow);

                    // LastCellNum is one past the last cell, so the loop uses <. Missing cells
                    // inside the span are skipped, so output rows are as sparse as the source
                    // rows.
                    for (int col = hssfRow.FirstCellNum; col < hssfRow.LastCellNum; col++)
                    {
                        var hssfCell = hssfRow.GetCell(col);
                        if (hssfCell == null) continue;

                        // The reference is built from the zero-based column and row, so col 2 and
                        // row 4 give "C5".
                        var outputCell = new Cell
                        {
                            CellReference = GetCellReference(col, row)
                        };

                        // Dynamic cell style: look up the HSSF style index in our map.
                        var hssfStyle = hssfCell.CellStyle;
                        // A cell with no style uses HSSF style 0. Every mapped style points at
                        // cellXfs position 1 or higher, because position 0 holds the default
                        // format. A style index missing from the map leaves the cell on that
                        // default.
                        short hssfStyleIdx = hssfStyle?.Index ?? (short)0;
                        if (stylesIndexMap.TryGetValue(hssfStyleIdx, out int ooxmlStyleIdx))
                        {
                            if (ooxmlStyleIdx > 0)
                                outputCell.StyleIndex = (uint)ooxmlStyleIdx;
                        }

                        switch (hssfCell.CellType)
                        {
                            case NPOI.SS.UserModel.CellType.Numeric:
                                // Numeric cells get no DataType, and OOXML reads an untyped cell
                                // as a number. Dates are stored this way too and show as dates
                                // only through their mapped number format.
                                outputCell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(hssfCell.NumericCellValue);
                                break;

                            case NPOI.SS.UserModel.CellType.String:
                                // The text goes straight into the cell value with DataType String.
                                // No shared string table is built for the workbook.
                                outputCell.DataType = CellValues.String;
                                outputCell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(hssfCell.StringCellValue);
                                break;

                            case NPOI.SS.UserModel.CellType.Boolean:
                                outputCell.DataType = CellValues.Boolean;
                                // A boolean is stored as "1" or "0" under DataType Boolean.
                                outputCell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(hssfCell.BooleanCellValue ? "1" : "0");
                                break;

                            case NPOI.SS.UserModel.CellType.Formula:
                                // Only the formula text is copied. No cached result is written
                                // with it.
                                outputCell.CellFormula = new CellFormula(hssfCell.CellFormula);
                                break;

                            default:
                                // Blank, error and any other cell types use HSSF's ToString text
                                // and are stored as strings. A null ToString becomes an empty
                                // string.
                                outputCell.DataType = CellValues.String;
                                outputCell.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(hssfCell.ToString() ?? "");
                                break;
                        }

                        outputRow.Append(outputCell);
                    }
                }

                // These append after sheetData, so they run in the worksheet schema's order:
                // autoFilter, mergeCells, dataValidations, hyperlinks.
                TransferAutoFilter(hssfSheet, worksheetPart);
                TransferMergedRegions(hssfSheet, worksheetPart);
                TransferDataValidations(hssfSheet, worksheetPart);
                // Comments go into a separate part, not into the worksheet element, so their place
                // in this sequence does not change the worksheet's child order.
                TransferComments(hssfSheet, worksheetPart);
                TransferHyperlinks(hssfSheet, worksheetPart);
                // Frozen panes are handled last because they insert at the front of the worksheet.
                TransferFrozenPanes(hssfSheet, worksheetPart);
            }

            // Reaching this point means every sheet was written. Disposing the spreadsheet at the
            // end of the using saves the package.
            return new ConversionResult { Success = true, OutputPath = outputPath };
        }
        catch (Exception ex)
        {
            // Any exception while opening, building styles or writing sheets becomes a failed
            // result carrying the exception message.
            return new ConversionResult { Success = false, ErrorMessage = $"Conversion failed: {ex.Message}" };
        }
    }

    // =====================
    //  STYLESHEET TRANSFER ENGINE
    // =====================

    /// <summary>
    /// Builds an OOXML stylesheet by mapping each HSSF cell style to its OOXML equivalent.
    /// Uses dictionary-based deduplication so identical fonts/fills/borders map to the
    /// same OOXML index.
    /// Returns a mapping from HSSF cell style index -> OOXML cell format index.
    /// </summary>
    private static Dictionary<int, int> BuildStylesheet(HSSFWorkbook hssfWorkbook, WorkbookStylesPart stylesPart)
    {
        // Keys are style positions 0 to NumCellStyles - 1 from the loop below. Values are
        // positions in cellXfs and start at 1, because position 0 holds the default format.
        var mapping = new Dictionary<int, int>();

        // Component pools and dedup dictionaries
        var fonts = new Fonts();
        var fills = new Fills();
        var borders = new Borders();
        var cellFormats = new CellFormats();
        var numFormats = new NumberingFormats();

        // Dedup: hash string -> OOXML index
        var fillMap = new Dictionary<string, int>(); // "pattern:fg:bg" -> OOXML fill index
        // A key lists line styles by enum name in top, bottom, left, right order. Thin lines on
        // top and bottom only give "Thin:Thin:None:None".
        var borderMap = new Dictionary<string, int>(); // "top:bottom:left:right" -> OOXML border index

        // These seeds fill index 0 of fonts, fills and borders, so any style without its own font,
        // fill or border can use 0. The Gray125 fill takes index 1, which spreadsheet applications
        // reserve, so fills converted from the file start at 2.
        fonts.Append(new Font());
        fills.Append(new Fill(new PatternFill { PatternType = PatternValues.None }));
        fills.Append(new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
        borders.Append(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()));
        cellFormats.Append(new CellFormat()); // default format: font 0, fill 0, border 0

        // Map HSSF fonts to OOXML
        var hssfFontMap = new Dictionary<int, int>(); // HSSF font index -> OOXML font index
        // HSSF font 0 maps to the empty default font and is never converted, so its name, size and
        // color are not copied.
        hssfFontMap[0] = 0; // default maps to default

        // OOXML reserves number format ids below 164 for built-in formats, so custom formats are
        // numbered from 164 upward.
        const int baseNumFormatId = 164;
        int customNumFormatId = baseNumFormatId;

        // Styles are read by position. A null style is skipped and gets no entry in the mapping,
        // so cells that use it keep the default format.
        for (int s = 0; s < hssfWorkbook.NumCellStyles; s++)
        {
            ICellStyle? hssfStyle = hssfWorkbook.GetCellStyleAt((short)s);
            if (hssfStyle == null) continue;

            // --- FONT ---
            short hssfFontIndex = hssfStyle.FontIndex;
            // Fonts are deduplicated by HSSF font index, not by content. The first style that uses
            // a font converts it, and later styles reuse the same OOXML index.
            if (!hssfFontMap.ContainsKey(hssfFontIndex))
            {
                // Each font attribute below becomes a child element only when it differs from the
                // plain default.
                IFont hssfFont = hssfWorkbook.GetFontAt(hssfFontIndex);
                var ooxmlFont = new Font();

                if (hssfFont.IsBold) ooxmlFont.Append(new Bold());
                if (hssfFont.IsItalic) ooxmlFont.Append(new Italic());
                if (hssfFont.Underline != FontUnderlineType.None) ooxmlFont.Append(new Underline());
                if (hssfFont.IsStrikeout) ooxmlFont.Append(new Strike());
                // Sizes 0 and 11 write no size element. A 10-point font writes FontSize 10, while
                // an 11-point font relies on the default.
                if (hssfFont.FontHeightInPoints != 0 && hssfFont.FontHeightInPoints != 11)
                    ooxmlFont.Append(new FontSize { Val = hssfFont.FontHeightInPoints });
                if (!string.IsNullOrEmpty(hssfFont.FontName))
                    ooxmlFont.Append(new FontName { Val = hssfFont.FontName });

                // Font color (if custom)
                if (hssfFont.Color > 0 && hssfFont.Color != 0x7FFF)
                {
                    // Color values of 0 or below and 0x7FFF are skipped before the palette lookup.
                    // GetHssfColorHex can still return null, and then the font gets no color
                    // element.
                    var colorHex = GetHssfColorHex(hssfWorkbook, hssfFont.Color);
                    if (colorHex != null)
                        ooxmlFont.Append(new Color { Rgb = colorHex });
                }

                // The new font takes the count from before the append as its index. With the
                // default font and two converted fonts present, the next font gets index 3.
                hssfFontMap[hssfFontIndex] = fonts.Count();
                fonts.Append(ooxmlFont);
            }

            // --- FILL ---
            uint fillIndex = 0;
            var hssfFillPattern = hssfStyle.FillPattern;
            // NoFill leaves fillIndex at 0. Any other pattern is keyed by its pattern name and
            // both palette indices, such as "SolidForeground:10:64", so styles with the same
            // pattern and colors share one fill.
            if (hssfFillPattern != FillPattern.NoFill)
            {
                short fillFg = hssfStyle.FillForegroundColor;
                short fillBg = hssfStyle.FillBackgroundColor;
                string fillKey = $"{hssfFillPattern}:{fillFg}:{fillBg}";

                if (!fillMap.TryGetValue(fillKey, out int existingFillIdx))
                {
                    // MapFillPattern returns Solid for any pattern it does not list.
                    var ooxmlFill = new PatternFill
                    {
                        PatternType = MapFillPattern(hssfFillPattern)
                    };

                    // Foreground color
                    string? fgHex = GetHssfColorHex(hssfWorkbook, fillFg);
                    // A color that resolves to null, such as index 64, is left off the fill
                    // instead of being written as black.
                    if (fgHex != null)
                        ooxmlFill.ForegroundColor = new ForegroundColor { Rgb = fgHex };

                    // Background color
                    string? bgHex = GetHssfColorHex(hssfWorkbook, fillBg);
                    if (bgHex != null)
                        ooxmlFill.BackgroundColor = new BackgroundColor { Rgb = bgHex };

                    // The first converted fill gets index 2, because the two seeded fills occupy 0
                    // and 1.
                    existingFillIdx = fills.Count();
                    fills.Append(new Fill(ooxmlFill));
                    fillMap[fillKey] = existingFillIdx;
                }
                fillIndex = (uint)existingFillIdx;
            }

            // --- BORDER ---
            uint borderIndex = 0;
            var bTop = hssfStyle.BorderTop;
            var bBottom = hssfStyle.BorderBottom;
            var bLeft = hssfStyle.BorderLeft;
            var bRight = hssfStyle.BorderRight;

            // Only the four line styles decide whether a border is written and how it is keyed. A
            // style whose four lines are all None uses border 0.
            if (bTop != BorderStyle.None || bBottom != BorderStyle.None || bLeft != BorderStyle.None || bRight != BorderStyle.None)
            {
                string borderKey = $"{bTop}:{bBottom}:{bLeft}:{bRight}";
                if (!borderMap.TryGetValue(borderKey, out int existingBorderIdx))
                {
                    var ooxmlLeft = new LeftBorder { Style = MapBorderStyle(bLeft) };
                    var ooxmlRight = new RightBorder { Style = MapBorderStyle(bRight) };
                    var ooxmlTop = new TopBorder { Style = MapBorderStyle(bTop) };
                    var ooxmlBottom = new BottomBorder { Style = MapBorderStyle(bBottom) };

                    // The first converted border gets index 1, after the single seeded border. Its
                    // diagonal stays empty.
                    existingBorderIdx = borders.Count();
                    borders.Append(new Border(ooxmlLeft, ooxmlRight, ooxmlTop, ooxmlBottom, new DiagonalBorder()));
                    borderMap[borderKey] = existingBorderIdx;
                }
                borderIndex = (uint)existingBorderIdx;
            }

            // --- NUMBER FORMAT ---
            uint numFmtId = (uint)hssfStyle.DataFormat;
            // GetDataFormatString returns the format code for the style's DataFormat id, for
            // example "0.00%".
            string? numFmtCode = hssfStyle.GetDataFormatString();
            // Ids from 1 to 163 pass through unchanged and get no numFmt entry. An id of 164 or
            // more with a non-empty code gets the next sequential id and its own entry, so the
            // first becomes 164 and the next 165. The same code used by two styles is written
            // twice.
            if (numFmtId > 0 && !string.IsNullOrEmpty(numFmtCode) && numFmtId >= baseNumFormatId)
            {
                numFmtId = (uint)customNumFormatId++;
                numFormats.Append(new NumberingFormat
                {
                    NumberFormatId = numFmtId,
                    FormatCode = numFmtCode
                });
            }

            // --- CELL FORMAT ---
            var cellFormat = new CellFormat
            {
                FontId = (uint)hssfFontMap[hssfFontIndex],
                FillId = fillIndex,
                BorderId = borderIndex,
                NumberFormatId = numFmtId,
                ApplyFont = hssfFontMap[hssfFontIndex] > 0 ? true : null,
                ApplyNumberFormat = numFmtId > 0 ? true : null,
                ApplyFill = fillIndex > 0 ? true : null,
                ApplyBorder = borderIndex > 0 ? true : null
            };

            // Alignment
            var hAlign = hssfStyle.Alignment;
            // An alignment element is written only when something differs from the defaults:
            // General horizontal, Bottom vertical and no wrapping.
            var vAlign = hssfStyle.VerticalAlignment;
            bool wrapText = hssfStyle.WrapText;

            if (hAlign != HorizontalAlignment.General || vAlign != VerticalAlignment.Bottom || wrapText)
            {
                var alignment = new Alignment();
                // Horizontal values other than Left, Center and Right become null and are omitted.
                // Vertical values other than Top and Center are handled the same way below.
                if (hAlign != HorizontalAlignment.General)
                    alignment.Horizontal = hAlign switch
                    {
                        HorizontalAlignment.Left => HorizontalAlignmentValues.Left,
                        HorizontalAlignment.Center => HorizontalAlignmentValues.Center,
                        HorizontalAlignment.Right => HorizontalAlignmentValues.Right,
                        _ => null
                    };
                if (vAlign != VerticalAlignment.Bottom)
                    alignment.Vertical = vAlign switch
                    {
                        VerticalAlignment.Top => VerticalAlignmentValues.Top,
                        VerticalAlignment.Center => VerticalAlignmentValues.Center,
                        _ => null
                    };
                if (wrapText) alignment.WrapText = true;
                cellFormat.Append(alignment);
                cellFormat.ApplyAlignment = true;
            }

            // The style at position s maps to the cellXfs index it is about to take, which is the
            // count before the append. Convert looks this index up using each cell's
            // CellStyle.Index.
            mapping[s] = cellFormats.Count();
            cellFormats.Append(cellFormat);
        }

        // Set correct counts
        fonts.Count = (uint)fonts.Count();
        // Each Count attribute is set after the loop, from the actual number of children, because
        // elements were appended throughout the loop.
        fills.Count = (uint)fills.Count();
        borders.Count = (uint)borders.Count();
        cellFormats.Count = (uint)cellFormats.Count();

        // Assemble root element
        var stylesheet = new Stylesheet();
        // numFmts is written only when a custom format exists. It is appended first because the
        // stylesheet schema requires the order numFmts, fonts, fills, borders, cellXfs.
        if (numFormats.Count() > 0)
        {
            numFormats.Count = (uint)numFormats.Count();
            stylesheet.Append(numFormats);
        }
        stylesheet.Append(fonts);
        stylesheet.Append(fills);
        stylesheet.Append(borders);
        stylesheet.Append(cellFormats);

        stylesPart.Stylesheet = stylesheet;

        return mapping;
    }

    /// <summary>
    /// Extracts the RGB hex string from an HSSF color index.
    /// </summary>
    private static string? GetHssfColorHex(HSSFWorkbook workbook, short colorIndex)
    {
        // Indices of 0 or below, 0x7FFF and 64 return null, so callers write no color element for
        // them.
        if (colorIndex <= 0 || colorIndex == 0x7FFF || colorIndex == 64) return null;

        // The lookup uses the workbook's own palette, so colors the file redefines are respected.
        // An index the palette lacks returns null.
        var palette = workbook.GetCustomPalette();
        var color = palette.GetColor(colorIndex);
        if (color == null) return null;

        byte[] rgb = color.GetTriplet();
        // The result is ARGB with full opacity, so the triplet 255, 128, 0 gives "FFFF8000".
        return $"FF{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
    }

    /// <summary>Maps NPOI FillPattern to OOXML PatternValues.</summary>
    private static PatternValues MapFillPattern(FillPattern pattern) => pattern switch
    {
        FillPattern.SolidForeground => PatternValues.Solid,
        FillPattern.FineDots => PatternValues.MediumGray,
        FillPattern.AltBars => PatternValues.DarkGray,
        FillPattern.SparseDots => PatternValues.LightGray,
        FillPattern.ThickHorizontalBands => PatternValues.DarkHorizontal,
        FillPattern.ThickVerticalBands => PatternValues.DarkVertical,
        FillPattern.ThickBackwardDiagonals => PatternValues.DarkDown,
        FillPattern.ThickForwardDiagonals => PatternValues.DarkUp,
        FillPattern.BigSpots => PatternValues.DarkGrid,
        FillPattern.Bricks => PatternValues.DarkTrellis,
        FillPattern.ThinHorizontalBands => PatternValues.LightHorizontal,
        FillPattern.ThinVerticalBands => PatternValues.LightVertical,
        FillPattern.ThinBackwardDiagonals => PatternValues.LightDown,
        FillPattern.ThinForwardDiagonals => PatternValues.LightUp,
        FillPattern.Squares => PatternValues.LightGrid,
        FillPattern.Diamonds => PatternValues.LightTrellis,
        FillPattern.LessDots => PatternValues.Gray125,
        FillPattern.LeastDots => PatternValues.Gray0625,
        _ => PatternValues.Solid
    };

    /// <summary>Maps NPOI BorderStyle to OOXML BorderStyleValues.</summary>
    private static BorderStyleValues MapBorderStyle(BorderStyle border) => border switch
    {
        BorderStyle.Thin => BorderStyleValues.Thin,
        BorderStyle.Medium => BorderStyleValues.Medium,
        BorderStyle.Thick => BorderStyleValues.Thick,
        BorderStyle.Dashed => BorderStyleValues.Dashed,
        BorderStyle.Dotted => BorderStyleValues.Dotted,
        BorderStyle.Double => BorderStyleValues.Double,
        BorderStyle.Hair => BorderStyleValues.Hair,
        BorderStyle.MediumDashed => BorderStyleValues.MediumDashed,
        BorderStyle.DashDot => BorderStyleValues.DashDot,
        BorderStyle.MediumDashDot => BorderStyleValues.MediumDashDot,
        BorderStyle.DashDotDot => BorderStyleValues.DashDotDot,
        BorderStyle.MediumDashDotDot => BorderStyleValues.MediumDashDotDot,
        BorderStyle.SlantedDashDot => BorderStyleValues.SlantDashDot,
        _ => BorderStyleValues.None
    };

    /// <summary>
    /// Converts NPOI column widths to OOXML Columns element.
    /// </summary>
    private static Columns? TransferColumnWidths(ISheet hssfSheet)
    {
        // This flag records whether any column needs a cols element. Without it, an empty Columns
        // element would look like no columns at all.
        bool hasCustomWidths = false;
        var columns = new Columns();

        // All 256 column positions the binary format allows, 0 to 255, are checked. Each
        // non-default column gets its own Column element.
        for (int col = 0; col <= 255; col++)
        {
            // HSSF reports widths in 1/256 of a character width.
            var width = hssfSheet.GetColumnWidth(col);
            // A width equal to the sheet default times 256, or equal to 2048, is treated as
            // default and skipped.
            if (width != (hssfSheet.DefaultColumnWidth * 256) && width != 2048)
            {
                // A width of 3000 units gives 3000 / 256 = 11.71875 characters. It is written for
                // one column only, with Min and Max both set to col + 1.
                double charWidth = width / 256.0;
                columns.Append(new Column
                {
                    Min = (uint)(col + 1),
                    Max = (uint)(col + 1),
                    Width = charWidth,
                    CustomWidth = true
                });
                hasCustomWidths = true;
            }
        }

        // Returning null instead of an empty Columns lets Convert build the worksheet without a
        // cols element.
        return hasCustomWidths ? columns : null;
    }

    /// <summary>
    /// Transfers merged cell regions from HSSF to OOXML.
    /// </summary>
    private static void TransferMergedRegions(ISheet hssfSheet, WorksheetPart worksheetPart)
    {
        // A sheet with no merged regions gets no mergeCells element.
        if (hssfSheet.NumMergedRegions > 0)
        {
            var mergeCells = new MergeCells();
            for (int m = 0; m < hssfSheet.NumMergedRegions; m++)
            {
                var region = hssfSheet.GetMergedRegion(m);
                // A region covering rows 0 to 1 and columns 0 to 2 becomes "A1:C2".
                string startRef = GetCellReference(region.FirstColumn, region.FirstRow);
                string endRef = GetCellReference(region.LastColumn, region.LastRow);
                mergeCells.Append(new MergeCell { Reference = $"{startRef}:{endRef}" });
            }
            // Appending here places mergeCells after sheetData and any autoFilter, which follows
            // Convert's call order.
            worksheetPart.Worksheet.Append(mergeCells);
        }
    }

    /// <summary>
    /// Transfers data validations (dropdowns, constraints) from HSSF to OOXML.
    /// </summary>
    private static void TransferDataValidations(ISheet hssfSheet, WorksheetPart worksheetPart)
    {
        // Any exception drops the whole dataValidations block for this sheet only. The rest of the
        // conversion continues.
        try
        {
            var hssfValidations = hssfSheet.GetDataValidations();
            // A null or empty list ends the method early, so no empty dataValidations element is
            // ever added.
            if (hssfValidations == null || hssfValidations.Count == 0) return;

            var dataValidations = new DataValidations();

            foreach (var hssfDv in hssfValidations)
            {
                var cellRegions = hssfDv.Regions;
                if (cellRegions == null) continue;

                var refList = new List<string>();
                // Each range becomes one sqref item. A single-cell range is written as "B3", not
                // "B3:B3".
                for (int r = 0; r < cellRegions.CountRanges(); r++)
                {
                    var range = cellRegions.GetCellRangeAddress(r);
                    string start = GetCellReference(range.FirstColumn, range.FirstRow);
                    string end = GetCellReference(range.LastColumn, range.LastRow);
                    refList.Add(start == end ? start : $"{start}:{end}");
                }

                // The references are combined into one sqref list. AllowBlank is always set to
                // true, whatever the source setting was.
                var ooxmlDv = new DataValidation
                {
                    SequenceOfReferences = new ListValue<StringValue>(
                        refList.Select(s => new StringValue(s))),
                    AllowBlank = true
                };

                var constraint = hssfDv.ValidationConstraint;
                if (constraint != null)
                {
                    // Only the five listed validation types are mapped. Any other type becomes
                    // None.
                    ooxmlDv.Type = constraint.GetValidationType() switch
                    {
                        ValidationType.LIST => DataValidationValues.List,
                        ValidationType.INTEGER => DataValidationValues.Whole,
                        ValidationType.DECIMAL => DataValidationValues.Decimal,
                        ValidationType.DATE => DataValidationValues.Date,
                        ValidationType.TEXT_LENGTH => DataValidationValues.TextLength,
                        _ => DataValidationValues.None
                    };
                    // Between is the OOXML default, so only the other comparisons are written.
                    ooxmlDv.Operator = constraint.Operator switch
                    {
                        OperatorType.NOT_BETWEEN => DataValidationOperatorValues.NotBetween,
                        OperatorType.EQUAL => DataValidationOperatorValues.Equal,
                        OperatorType.NOT_EQUAL => DataValidationOperatorValues.NotEqual,
                        OperatorType.GREATER_THAN => DataValidationOperatorValues.GreaterThan,
                        OperatorType.LESS_THAN => DataValidationOperatorValues.LessThan,
                        OperatorType.GREATER_OR_EQUAL => DataValidationOperatorValues.GreaterThanOrEqual,
                        OperatorType.LESS_OR_EQUAL => DataValidationOperatorValues.LessThanOrEqual,
                        _ => null
                    };

                    // An explicit list becomes a quoted literal formula, so Yes and No give
                    // "\"Yes,No\"". A value that contains a comma is first wrapped in quotes of
                    // its own.
                    if (constraint.ExplicitListValues != null)
                    {
                        string joined = string.Join(",", constraint.ExplicitListValues
                            .Select(v => v.Contains(",") ? $"\"{v}\"" : v));
                        ooxmlDv.Formula1 = new Formula1($"\"{joined}\"");
                    }
                    else
                    {
                        // Lists based on ranges or formulas, and numeric or date bounds, keep
                        // their formula text unchanged.
                        if (!string.IsNullOrEmpty(constraint.Formula1))
                            ooxmlDv.Formula1 = new Formula1(constraint.Formula1);
                        if (!string.IsNullOrEmpty(constraint.Formula2))
                            ooxmlDv.Formula2 = new Formula2(constraint.Formula2);
                    }
                }

                dataValidations.Append(ooxmlDv);
            }

            // Count is set only when at least one validation was produced, and only then is the
            // element appended.
            if (dataValidations.HasChildren)
            {
                dataValidations.Count = (uint)dataValidations.ChildElements.Count;
                worksheetPart.Worksheet.Append(dataValidations);
            }
        }
        catch { /* If data validation extraction fails */ }
    }

    /// <summary>
    /// Transfers cell comments from HSSF to OOXML.
    /// </summary>
    private static void TransferComments(ISheet hssfSheet, WorksheetPart worksheetPart)
    {
        // A failure at any point skips every comment on this sheet. The comments are collected
        // first, and the part is created only at the end.
        try
        {
            var comments = new List<(string cellRef, string author, string text)>();

            // This walks rows and cells the same way Convert does, so only cells that exist can
            // carry comments.
            for (int row = hssfSheet.FirstRowNum; row <= hssfSheet.LastRowNum; row++)
            {
                var hssfRow = hssfSheet.GetRow(row);
                if (hssfRow == null) continue;

                for (int col = hssfRow.FirstCellNum; col < hssfRow.LastCellNum; col++)
                {
                    var cell = hssfRow.GetCell(col);
                    if (cell?.CellComment == null) continue;

                    var hssfComment = cell.CellComment;
                    string cellRef = GetCellReference(col, row);
                    // A missing author becomes "Unknown". The text is the comment's plain string,
                    // or empty when there is none.
                    string author = hssfComment.Author ?? "Unknown";
                    string text = hssfComment.String?.String ?? "";

                    comments.Add((cellRef, author, text));
                }
            }

            // A sheet without comments gets no comments part.
            if (comments.Count == 0) return;

            // Each author is listed once, in order of first appearance, and AuthorId is that
            // author's position in the list. Comments by X, Y, X give authors [X, Y] and ids 0, 1,
            // 0.
            var authorNames = comments.Select(c => c.author).Distinct().ToList();
            var authorsElement = new Authors();
            foreach (var name in authorNames)
                authorsElement.Append(new Author(name));

            var commentsList = new CommentList();
            foreach (var (cellRef, author, text) in comments)
            {
                var comment = new Comment
                {
                    Reference = cellRef,
                    AuthorId = (uint)authorNames.IndexOf(author)
                };
                // Each comment body is written as a single run of plain text.
                comment.Append(new CommentText(
                    new Run(
                        new Text(text))
                ));
                commentsList.Append(comment);
            }

            // The comments part is added as a child of this worksheet's part.
            var commentsPart = worksheetPart.AddNewPart<WorksheetCommentsPart>();
            commentsPart.Comments = new Comments(authorsElement, commentsList);
        }
        catch { /* Skip if comment extraction fails */ }
    }

    /// <summary>
    /// Transfers hyperlinks from HSSF to OOXML.
    /// </summary>
    private static void TransferHyperlinks(ISheet hssfSheet, WorksheetPart worksheetPart)
    {
        // Any failure, such as an address that Uri cannot parse, drops every hyperlink on this
        // sheet.
        try
        {
            var hyperlinkEntries = new List<(string cellRef, string url, bool inWorkbook)>();

            for (int row = hssfSheet.FirstRowNum; row <= hssfSheet.LastRowNum; row++)
            {
                var hssfRow = hssfSheet.GetRow(row);
                if (hssfRow == null) continue;

                for (int col = hssfRow.FirstCellNum; col < hssfRow.LastCellNum; col++)
                {
                    var cell = hssfRow.GetCell(col);
                    if (cell?.Hyperlink == null) continue;

                    string cellRef = GetCellReference(col, row);
                    string url = cell.Hyperlink.Address;
                    // Cells whose hyperlink address is null or empty are skipped.
                    if (!string.IsNullOrEmpty(url))
                    {
                        // A link to a place in this workbook, such as "Sheet2!A1", holds only a text
                        // mark, which NPOI gives back as its address.
                        hyperlinkEntries.Add((cellRef, url, url == (cell.Hyperlink as HSSFHyperlink)?.TextMark));
                    }
                }
            }

            if (hyperlinkEntries.Count == 0) return;

            var hyperlinks = new Hyperlinks();
            foreach (var (cellRef, url, inWorkbook) in hyperlinkEntries)
            {
                // A link to a place in this workbook is written as the hyperlink's location and
                // needs no relationship.
                if (inWorkbook)
                {
                    // An internal link such as "Sheet2!A1" goes into Location and creates no
                    // relationship.
                    hyperlinks.Append(new Hyperlink { Reference = cellRef, Location = url });
                    continue;
                }

                // Other hyperlink targets, absolute or relative, are stored as external
                // relationships, and the hyperlink element refers to them by relationship id.
                var relationship = worksheetPart.AddHyperlinkRelationship(new Uri(url, UriKind.RelativeOrAbsolute), true);
                // The hyperlink element points to the external relationship created for it by
                // relationship id.
                hyperlinks.Append(new Hyperlink
                {
                    Reference = cellRef,
                    Id = relationship.Id
                });
            }

            // Hyperlinks are appended last among these worksheet children, after dataValidations,
            // which matches the schema order.
            worksheetPart.Worksheet.Append(hyperlinks);
        }
        catch { /* Skip if hyperlink extraction fails */ }
    }

    /// <summary>
    /// Transfers autofilter definition.
    /// </summary>
    private static void TransferAutoFilter(ISheet hssfSheet, WorksheetPart worksheetPart)
    {
        // The filter range comes from the workbook name "_FilterDatabase" whose SheetIndex equals
        // this sheet's index. Failures are ignored.
        try
        {
            var workbook = hssfSheet.Workbook;
            int sheetIndex = workbook.GetSheetIndex(hssfSheet);

            for (int n = 0; n < workbook.NumberOfNames; n++)
            {
                var name = workbook.GetNameAt(n);
                if (name.NameName != "_FilterDatabase" || name.SheetIndex != sheetIndex) continue;

                string formula = name.RefersToFormula;
                if (string.IsNullOrEmpty(formula)) continue;

                // A formula with no '!' is skipped, because the range is taken from the text after
                // the last '!'.
                int bangIndex = formula.LastIndexOf('!');
                if (bangIndex < 0) continue;

                // The '$' signs are removed, so "Sheet1!$A$1:$D$20" becomes "A1:D20".
                string reference = formula.Substring(bangIndex + 1).Replace("$", "");
                worksheetPart.Worksheet.Append(new AutoFilter { Reference = reference });
                // The first matching name wins, so a sheet gets at most one autoFilter.
                return;
            }
        }
        catch { /* Skip if autofilter extraction fails */ }
    }

    /// <summary>
    /// Transfers frozen panes.
    /// </summary>
    private static void TransferFrozenPanes(ISheet hssfSheet, WorksheetPart worksheetPart)
    {
        // Only freeze panes are copied. A sheet with no pane information, or with a split that is
        // not frozen, returns here.
        var paneInfo = hssfSheet.PaneInformation;
        if (paneInfo == null || !paneInfo.IsFreezePane()) return;

        // The code treats HorizontalSplitPosition as the number of frozen rows and
        // VerticalSplitPosition as the number of frozen columns. It writes them to the pane's
        // VerticalSplit and HorizontalSplit respectively.
        short rowSplit = paneInfo.HorizontalSplitPosition;
        short colSplit = paneInfo.VerticalSplitPosition;
        if (rowSplit == 0 && colSplit == 0) return;

        var sheetViews = new SheetViews();
        var sheetView = new SheetView { WorkbookViewId = 0U };
        var pane = new Pane { State = PaneStateValues.Frozen };

        if (rowSplit > 0)
            pane.VerticalSplit = rowSplit;
        if (colSplit > 0)
            pane.HorizontalSplit = colSplit;

        // TopLeftCell is the first cell that is not frozen. One frozen row and two frozen columns
        // give "C2".
        pane.TopLeftCell = GetCellReference(colSplit, rowSplit);

        // Freezing both rows and columns activates the bottom-right pane. Freezing rows only
        // activates bottom-left, and freezing columns only activates top-right.
        if (rowSplit > 0 && colSplit > 0)
            pane.ActivePane = PaneValues.BottomRight;
        else if (rowSplit > 0)
            pane.ActivePane = PaneValues.BottomLeft;
        else
            pane.ActivePane = PaneValues.TopRight;

        sheetView.Append(pane);
        sheetViews.Append(sheetView);

        // sheetViews must come before cols and sheetData in the worksheet. It is therefore
        // inserted at the front after every other element already exists.
        var firstChild = worksheetPart.Worksheet.FirstChild;
        if (firstChild != null)
            worksheetPart.Worksheet.InsertBefore(sheetViews, firstChild);
        else
            worksheetPart.Worksheet.Append(sheetViews);
    }

    #region Auto-Fix

    /// <summary>
    /// Collects VBA text the same way scanning does, runs FixVba on each module, and writes a
    /// Markdown report of the fixes applied. The fixed code itself is not saved, so the output is
    /// the report.
    /// </summary>
    public ConversionResult AutoFix(string filePath, string outputDirectory)
    {
        try
        {
            Directory.CreateDirectory(outputDirectory);
            var vbaModules = new List<(string name, string code)>();

            // Extract VBA depending on file type
            if (IsLegacyXls(filePath))
            {
                // For .xls files, decoded modules are tried first. The binary keyword search runs
                // only when no modules decode, the same fallback ScanLegacyXls uses.
                vbaModules = ExtractVbaModules(OpenWorkbook(filePath));
                if (vbaModules.Count == 0)
                {
                    var vbaCode = ExtractVbaStringsFromBinary(filePath);
                    if (!string.IsNullOrEmpty(vbaCode))
                        vbaModules.Add(("Binary Scan", vbaCode));
                }
            }
            else if (Path.GetExtension(filePath).Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
            {
                // For .xlsm files, the keyword context from vbaProject.bin is treated as a single
                // module.
                var vbaCode = ExtractVbaFromXlsm(filePath);
                if (!string.IsNullOrEmpty(vbaCode))
                    vbaModules.Add(("VBA Project", vbaCode));
            }
            else
            {
                // .xlsx unlikely has VBA but check anyway
                var vbaCode = ExtractVbaStringsFromBinary(filePath);
                // Files with any other extension have their raw bytes searched for keywords, which
                // for .xlsx means the compressed zip bytes.
                if (!string.IsNullOrEmpty(vbaCode))
                    vbaModules.Add(("Binary Scan", vbaCode));
            }

            // When there is nothing to fix, the method returns success with OutputPath set to the
            // input file, and no report is written.
            if (vbaModules.Count == 0)
                return new ConversionResult
                {
                    Success = true,
                    OutputPath = filePath,
                    ErrorMessage = "No VBA modules found — nothing to auto-fix"
                };

            // Apply fixes
            var allFixes = new List<FixResult>();
            // The report is Markdown: a title line, then one section for each module that had
            // fixes applied.
            var report = new StringBuilder();
            report.AppendLine($"# Auto-Fix Report: {Path.GetFileName(filePath)}");
            report.AppendLine();

            foreach (var (moduleName, vbaCode) in vbaModules)
            {
                // The fixed text is discarded here. Only the list of fixes is kept, both for the
                // report and for the count.
                var (_, fixes) = _autoFixEngine.FixVba(vbaCode);
                allFixes.AddRange(fixes);

                // A module with no applied fixes gets no section. Each applied fix is listed with
                // its original and new values.
                if (fixes.Any(f => f.Applied))
                {
                    report.AppendLine($"## Module: {moduleName}");
                    foreach (var fix in fixes.Where(f => f.Applied))
                    {
                        report.AppendLine($"- {fix.Description}: `{fix.OriginalValue}` -> `{fix.NewValue}`");
                    }
                    report.AppendLine();
                }
            }

            if (!allFixes.Any(f => f.Applied))
            {
                report.AppendLine("No auto-fixable issues found.");
            }

            // "Sales.xls" produces "Sales-autofix-report.md". File.WriteAllText replaces any
            // earlier report of that name.
            var reportPath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(filePath) + "-autofix-report.md");
            File.WriteAllText(reportPath, report.ToString());

            // ErrorMessage holds a summary even on success, such as "3 fixes applied — see
            // auto-fix report".
            return new ConversionResult
            {
                Success = true,
                OutputPath = reportPath,
                ErrorMessage = !allFixes.Any(f => f.Applied)
                    ? "No auto-fixable issues found"
                    : $"{allFixes.Count(f => f.Applied)} fixes applied — see auto-fix report"
            };
        }
        catch (Exception ex)
        {
            // Any exception during extraction, fixing or writing becomes a failed result carrying
            // the message.
            return new ConversionResult
            {
                Success = false,
                ErrorMessage = $"Auto-fix failed: {ex.Message}"
            };
        }
    }

    // =====================
    //  VBA EXTRACTION
    // =====================

    /// <summary>Opens a legacy .xls HSSF workbook honoring <see cref="Passwords"/> if set.</summary>
    private HSSFWorkbook OpenWorkbook(string filePath)
    {
        // When Passwords is null or has no entry for this path, no password is set, and an
        // encrypted file fails to open.
        var pwd = Passwords?.GetPassword(filePath);
        if (pwd != null)
        {
            // NPOI's HSSFWorkbook reads this static property when the file is encrypted.
            NPOI.HSSF.Record.Crypto.Biff8EncryptionKey.CurrentUserPassword = pwd;
        }
        // The finally block clears the static password after every open, whether it succeeded or
        // failed. A later workbook with no stored password is never opened with an earlier file's
        // password.
        try
        {
            // The file is opened read-only, and the stream is disposed once the HSSFWorkbook
            // constructor returns.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            return new HSSFWorkbook(fs);
        }
        finally
        {
            NPOI.HSSF.Record.Crypto.Biff8EncryptionKey.CurrentUserPassword = null;
        }
    }

    /// <summary>
    /// Reads each module's source from the workbook's VBA project (MS-OVBA): the dir stream names
    /// the modules, their streams and where the compressed source starts in each. A workbook with
    /// no VBA storage gives no modules.
    /// </summary>
    internal static List<(string name, string code)> ExtractVbaModules(HSSFWorkbook workbook)
    {
        var modules = new List<(string name, string code)>();
        var root = workbook.RootDirectory;
        // Module streams sit under the _VBA_PROJECT_CUR/VBA storages. A workbook missing either
        // one returns an empty list, which sends callers to the binary keyword search.
        if (!root.HasEntry("_VBA_PROJECT_CUR")) return modules;
        var project = (DirectoryEntry)root.GetEntry("_VBA_PROJECT_CUR");
        if (!project.HasEntry("VBA")) return modules;
        var vba = (DirectoryEntry)project.GetEntry("VBA");

        // The dir stream is compressed from its first byte, so decompression starts at offset 0.
        var dir = DecompressVba(ReadVbaStream(vba, "dir"), 0);
        // Latin1 decodes names until a PROJECTCODEPAGE record names the project's code page.
        var encoding = Encoding.Latin1;
        string? moduleName = null, streamName = null;

        // Records are a 2-byte id, a 4-byte size and the data.
        for (int pos = 0; pos + 6 <= dir.Length;)
        {
            // Each pass reads one record header. The loop stops when fewer than 6 bytes remain for
            // a header.
            int id = BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(pos));
            // PROJECTVERSION's size field says 4, but its data is 6 bytes long.
            int size = id == 0x0009 ? 6 : BinaryPrimitives.ReadInt32LittleEndian(dir.AsSpan(pos + 2));
            pos += 6;
            switch (id)
            {
                // A code page of 1252, for example, switches decoding to Windows-1252 when the
                // runtime provides it. Otherwise Latin1 stays in use.
                case 0x0003: // PROJECTCODEPAGE; Latin1 stays where .NET lacks the code page
                    try { encoding = Encoding.GetEncoding(BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(pos))); }
                    catch (NotSupportedException) { }
                    break;
                case 0x0019: // MODULENAME
                    moduleName = encoding.GetString(dir, pos, size);
                    break;
                case 0x001A: // MODULESTREAMNAME
                    streamName = encoding.GetString(dir, pos, size);
                    break;
                // The name and stream name carry over from this module's earlier records. The
                // offset gives the position in the module stream where the compressed source
                // begins, and it is passed to DecompressVba.
                case 0x0031: // MODULEOFFSET, the last of a module's records that is needed
                    if (moduleName != null && streamName != null)
                    {
                        var offset = BinaryPrimitives.ReadInt32LittleEndian(dir.AsSpan(pos));
                        modules.Add((moduleName, encoding.GetString(DecompressVba(ReadVbaStream(vba, streamName), offset))));
                    }
                    break;
            }
            // The position moves past the record data for every id, so records this switch does
            // not handle are skipped by their size.
            pos += size;
        }

        return modules;
    }

    /// <summary>
    /// Reads a named stream of the VBA storage fully into an array sized from its directory entry.
    /// </summary>
    private static byte[] ReadVbaStream(DirectoryEntry vba, string name)
    {
        var entry = (DocumentEntry)vba.GetEntry(name);
        var bytes = new byte[entry.Size];
        using var stream = new DocumentInputStream(entry);
        stream.ReadFully(bytes);
        return bytes;
    }

    /// <summary>
    /// Decompresses the MS-OVBA compressed container (section 2.4.1) that starts at offset: a
    /// signature byte, then chunks of up to 4096 bytes, each raw or a run of flag bytes whose bits
    /// tell a literal byte from a copy token.
    /// </summary>
    private static byte[] DecompressVba(byte[] data, int offset)
    {
        var output = new List<byte>();
        // The offset points at the container's signature byte, which is skipped without being
        // checked.
        int pos = offset + 1;
        // Each pass decodes one chunk. The loop ends when fewer than 2 bytes remain for a chunk
        // header.
        while (pos + 2 <= data.Length)
        {
            int header = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
            // The low 12 bits plus 3 give the chunk's total size, including its 2-byte header.
            // Header 0xB0FF gives 0x0FF + 3 = 258 bytes, so 256 bytes follow the header. The end
            // is clamped to the data length.
            int chunkEnd = Math.Min(pos + (header & 0x0FFF) + 3, data.Length);
            // Copy-token offsets count back from this chunk's own output, so the chunk's starting
            // output size is recorded.
            int chunkStart = output.Count;
            pos += 2;

            // Bit 15 clear marks an uncompressed chunk, whose bytes are copied as they are up to
            // the chunk end.
            if ((header & 0x8000) == 0)
            {
                output.AddRange(data[pos..chunkEnd]);
                pos = chunkEnd;
                continue;
            }

            while (pos < chunkEnd)
            {
                // Each flag byte controls up to eight tokens, starting with bit 0. A clear bit is
                // one literal byte, and a set bit is a 2-byte copy token.
                int flags = data[pos++];
                for (int bit = 0; bit < 8 && pos < chunkEnd; bit++)
                {
                    if ((flags & (1 << bit)) == 0)
                    {
                        output.Add(data[pos++]);
                        continue;
                    }

                    // A copy token splits into offset and length bits by how far the chunk has
                    // got: the more output, the more offset bits, never fewer than 4.
                    int token = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
                    pos += 2;
                    int bitCount = 4;
                    while ((1 << bitCount) < output.Count - chunkStart) bitCount++;
                    // With 20 bytes already decoded in this chunk, bitCount rises from 4 to 5,
                    // because 16 < 20 and 32 >= 20. Token 0x1002 then gives length (0x1002 &
                    // 0x07FF) + 3 = 5 and offset (0x1002 >> 11) + 1 = 3.
                    int length = (token & (0xFFFF >> bitCount)) + 3;
                    int copyFrom = output.Count - ((token >> (16 - bitCount)) + 1);
                    // Copying one byte at a time lets the source overlap the bytes being written.
                    // Offset 3 with length 5 repeats the last three bytes, then the first two of
                    // them again.
                    for (int i = 0; i < length; i++)
                        output.Add(output[copyFrom + i]);
                }
            }
        }

        return output.ToArray();
    }

    // =====================
    //  VBA BINARY SCAN (Fallback)
    // =====================

    internal static string? ExtractVbaStringsFromBinary(string filePath)
    {
        // Searches every byte of the file, not a decoded VBA stream, using a longer keyword list
        // than the .xlsm search, including ActiveX control files and more API libraries. Returns
        // null when nothing matches or the file cannot be read.
        try
        {
            var data = File.ReadAllBytes(filePath);
            // As in the .xlsm search, ASCII decoding gives one character per byte, so positions in
            // the text match file offsets.
            var readable = Encoding.ASCII.GetString(data);

            var patterns = new[] {
                "CreateObject", "Declare Function", "Declare Sub",
                "DAO.DBEngine", "ADODB.Connection", "ADODB.Recordset",
                "MSComctlLib", "MSComDlg", "Threed32.ocx",
                "Application.FileSearch", "Application.Assistant",
                "CommandBars", "SmartTags", "Application.AnswerWizard",
                "Microsoft.Jet.OLEDB.4.0", "Scripting.FileSystemObject",
                "MSCOMM32.OCX", "MSWINSCK.OCX", "TabDlg32.ocx",
                "Lib \"kernel32\"", "Lib \"user32\"", "Lib \"advapi32\"",
                "Lib \"gdi32\"", "Lib \"shell32\""
            };

            var sb = new StringBuilder();
            foreach (var pattern in patterns)
            {
                int idx = 0;
                while ((idx = readable.IndexOf(pattern, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    int start = Math.Max(0, idx - 80);
                    int length = Math.Min(300, readable.Length - start);
                    var context = readable.Substring(start, length);
                    // Remove non-printable chars
                    context = new string(context.Where(c => c >= 32 && c < 127).ToArray());
                    sb.AppendLine(context);
                    // The search continues just past the match, so every occurrence of each
                    // pattern produces its own context line.
                    idx += pattern.Length;
                }
            }

            var result = sb.ToString().Trim();
            return string.IsNullOrEmpty(result) ? null : result;
        }
        catch
        {
            return null;
        }
    }

    // =====================
    //  VBA FIX (Public API)
    // =====================

    /// <summary>
    /// Scan VBA code for compatibility issues.
    /// Can be called from CLI or UI with extracted VBA text.
    /// </summary>
    public List<CompatibilityIssue> ScanVbaCode(string vbaCode, string moduleName) =>
        _autoFixEngine.ScanVba(vbaCode, moduleName);

    /// <summary>
    /// Fix VBA code with known compatibility issues.
    /// </summary>
    public (string fixedCode, List<FixResult> results) FixVbaCode(string vbaCode) =>
        _autoFixEngine.FixVba(vbaCode);

    #endregion
    // =====================
    //  UTILITIES
    // =====================

    private static string GetCellReference(int col, int row)
    {
        string colRef = "";
        int c = col;
        // Columns use bijective base 26. For col 27, 27 % 26 = 1 gives 'B'. Then c = 27 / 26 - 1 =
        // 0 gives 'A', and c = -1 ends the loop, so the result is "AB". Col 25 gives "Z".
        while (c >= 0)
        {
            colRef = (char)('A' + c % 26) + colRef;
            c = (c / 26) - 1;
        }
        // The row is zero-based on input, so one is added. Col 0 and row 0 give "A1".
        return $"{colRef}{row + 1}";
    }
}
