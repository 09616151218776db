/*
 * Writes one or more Revit schedules into an .xlsx workbook, one worksheet each, with an optional
 * cover sheet first. Run validates the output path and resolves the requested names, then works in
 * two phases. First, ExtractData opens a transaction, hides group headers, footers, blank lines
 * and the grand total, records each schedule's non-blank body rows and field units, and rolls
 * back. Then WriteWorkbook reads each schedule again in its restored form, and AddScheduleSheet
 * compares those rows with the recorded ones to find group rows and the grand total for styling.
 * BuildDefaultProjectInfo is shared with the CSV exporter, and every error returns as an object
 * with an error string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace Ixrorix.Bridge
{
    /// <summary>
    /// Exports Revit views in Schedules category to .xlsx:
    /// one worksheet per schedule, single-line rows, bold/border header rows, grand total styling,
    /// unit suffixes on numeric columns (m², m, m3), and optional Cover sheet with Project Information.
    /// </summary>
    internal static class ScheduleExcelExport
    {
        /// <summary>
        /// Checks run in a fixed order and stop at the first failure; the output directory is
        /// created before the schedule names are looked at. Extraction and workbook writing are
        /// wrapped separately, so the error text tells which phase failed.
        /// </summary>
        public static object Run(
            Document doc,
            string outputPath,
            IReadOnlyList<string> scheduleNames,
            bool includeCoverSheet,
            Dictionary<string, string>? projectInfo)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return new { error = "output_path is required." };
            }

            if (!string.Equals(Path.GetExtension(outputPath), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                return new { error = "output_path must end with .xlsx" };
            }

            var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (string.IsNullOrEmpty(dir))
            {
                return new { error = "Could not resolve output directory." };
            }

            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                return new { error = "Cannot create output directory: " + ex.Message };
            }

            if (scheduleNames is null || scheduleNames.Count == 0)
            {
                return new { error = "schedule_names must contain at least one schedule name." };
            }

            // A single name that matches nothing fails the whole export, and no workbook is
            // written.
            var resolved = ResolveSchedules(doc, scheduleNames);
            if (resolved.Error is not null)
            {
                return new { error = resolved.Error };
            }

            if (includeCoverSheet && (projectInfo is null || projectInfo.Count == 0))
            {
                projectInfo = BuildDefaultProjectInfo(doc);
            }

            List<ScheduleExportDataModel> schedulesData;
            try
            {
                // Schedules is non-null whenever Error is null, because ResolveSchedules sets one
                // or the other on every return.
                schedulesData = ExtractData(doc, resolved.Schedules!);
            }
            catch (Exception ex)
            {
                return new { error = "Schedule extraction failed: " + ex.Message };
            }

            try
            {
                WriteWorkbook(outputPath, schedulesData, includeCoverSheet, projectInfo);
            }
            catch (Exception ex)
            {
                return new { error = "Excel export failed: " + ex.Message };
            }

            // schedule_count counts distinct schedules, so two names that resolve to the same view
            // count once.
            return new
            {
                ok = true,
                output_path = Path.GetFullPath(outputPath),
                schedule_count = resolved.Schedules!.Count,
                schedules = resolved.Schedules!.Select(s => s.Name).ToList(),
            };
        }

        /// <summary>
        /// Each instance has exactly one of Schedules or Error set.
        /// </summary>
        private sealed class ResolveResult
        {
            public List<ViewSchedule>? Schedules;
            public string? Error;
        }

        /// <summary>
        /// Blank entries are skipped, and each remaining name is trimmed and matched the same way
        /// as in the CSV exporter: an exact case-insensitive name first, then the first name
        /// containing the text. Element ids remove repeats while keeping request order, so
        /// ["Doors", "doors", "Walls"] yields two schedules.
        /// </summary>
        private static ResolveResult ResolveSchedules(Document doc, IReadOnlyList<string> wantedNames)
        {
            var valid = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && !vs.Name.Contains("<"))
                .ToList();

            var selected = new List<ViewSchedule>();
            var seenIds = new HashSet<int>();

            foreach (var wantRaw in wantedNames)
            {
                if (string.IsNullOrWhiteSpace(wantRaw))
                {
                    continue;
                }

                string want = wantRaw.Trim();
                ViewSchedule? hit = valid.FirstOrDefault(s =>
                    string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase));
                hit ??= valid.FirstOrDefault(s =>
                    s.Name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);

                if (hit is null)
                {
                    // One unmatched name aborts the whole resolution, even if the other names
                    // matched.
                    return new ResolveResult { Error = "No schedule found matching '" + want + "'." };
                }

                int id = hit.Id.IntegerValue;
                if (!seenIds.Add(id))
                {
                    continue;
                }

                selected.Add(hit);
            }

            // Reached only when every entry was blank, since a non-blank entry either matches or
            // has already returned an error above.
            if (selected.Count == 0)
            {
                return new ResolveResult { Error = "No valid schedule names after filtering empty entries." };
            }

            return new ResolveResult { Schedules = selected };
        }

        /// <summary>
        /// True when a comma in the text is not followed by a group of exactly three digits, as in
        /// 12,5, so that it can only be a decimal comma; 1,200 and 1,234.5 give false.
        /// </summary>
        internal static bool HasDecimalComma(string text) => Regex.IsMatch(text, @",(?!\d{3}(?!\d))");

        /// <summary>
        /// Collects Project Information parameters that have a non-blank value into a
        /// case-insensitive dictionary. String parameters use their raw text; other parameters use
        /// their formatted value string. When two parameters share a name, the first one seen is
        /// kept. Line breaks are flattened so each value fits on one cover row or CSV line. The two
        /// fixed entries are set last and overwrite any parameter with the same name.
        /// </summary>
        internal static Dictionary<string, string> BuildDefaultProjectInfo(Document doc)
        {
            var projectInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in doc.ProjectInformation.Parameters)
            {
                if (p is null || !p.HasValue)
                {
                    continue;
                }

                string key = p.Definition.Name;
                string value = p.StorageType == StorageType.String
                    ? p.AsString() ?? ""
                    : p.AsValueString() ?? "";
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                if (!projectInfo.ContainsKey(key))
                {
                    projectInfo[key] = value.Replace("\n", " ").Replace("\r", "");
                }
            }

            projectInfo["Export Date"] = DateTime.Now.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
            projectInfo["Generated by"] = "Ixrorix";
            return projectInfo;
        }

        private static List<ScheduleExportDataModel> ExtractData(Document doc, List<ViewSchedule> selectedSchedules)
        {
            var results = new List<ScheduleExportDataModel>();

            // Both maps are keyed by schedule element id and carry results out of the transaction,
            // which is rolled back before any sheet is built.
            var columnUnitsMap = new Dictionary<long, Dictionary<int, string>>();
            var rawCleanRowsMap = new Dictionary<long, List<string>>();

            // Flatten headers and grand totals using a Transaction so we can safely rollback
            using (var t = new Transaction(doc, "Ixrorix schedule export (preview)"))
            {
                // Changing schedule definitions needs an open transaction; any exception from here
                // on is reported by Run as an extraction failure.
                t.Start();

                foreach (var schedule in selectedSchedules)
                {
                    ScheduleDefinition def = schedule.Definition;

                    // Turning off the grand total and the group headers, footers and blank lines
                    // leaves only the ungrouped rows. AddScheduleSheet later treats any live row
                    // that is not in this recorded list as a group or total row.
                    def.ShowGrandTotal = false;

                    var sortFields = def.GetSortGroupFields();
                    for (int i = 0; i < sortFields.Count; i++)
                    {
                        var sf = sortFields[i];
                        sf.ShowHeader = false;
                        sf.ShowFooter = false;
                        sf.ShowBlankLine = false;
                        // The changed sort field is written back at its own index so the
                        // definition picks up the change.
                        def.SetSortGroupField(i, sf);
                    }

                    // Track column units
                    var columnUnits = new Dictionary<int, string>();
                    // Units are keyed by body column index, as AddScheduleSheet looks them up.
                    // Hidden fields have no column, so they are skipped without using up an
                    // index. A column gets a unit label only when its field is area, length
                    // or volume. The label is text only; the values are not converted, so a
                    // length column is labelled only where its cells show metres: in the field's
                    // own units, or the document's where the field uses the default.
                    int column = 0;
                    for (int i = 0; i < def.GetFieldCount(); i++)
                    {
                        ScheduleField field = def.GetField(i);
                        if (field.IsHidden)
                        {
                            continue;
                        }

                        ForgeTypeId specId = field.GetSpecTypeId();
                        if (specId == SpecTypeId.Area)
                        {
                            columnUnits[column] = "m²";
                        }
                        else if (specId == SpecTypeId.Length)
                        {
                            FormatOptions format = field.GetFormatOptions();
                            if ((format.UseDefault ? doc.GetUnits().GetFormatOptions(specId) : format).GetUnitTypeId() == UnitTypeId.Meters)
                            {
                                columnUnits[column] = "m";
                            }
                        }
                        else if (specId == SpecTypeId.Volume)
                        {
                            columnUnits[column] = "m3";
                        }

                        column++;
                    }

                    columnUnitsMap[schedule.Id.IntegerValue] = columnUnits;
                }

                // Regenerate applies the definition changes, so the table data read below reflects
                // them.
                doc.Regenerate();

                foreach (var schedule in selectedSchedules)
                {
                    var rows = new List<string>();
                    TableSectionData bodyData = schedule.GetTableData().GetSectionData(SectionType.Body);

                    // Cell texts are joined with "||" into one key per row, and fully blank rows
                    // are dropped. AddScheduleSheet builds the same key from the live schedule, so
                    // the join format must match in both places.
                    for (int r = 0; r < bodyData.NumberOfRows; r++)
                    {
                        var rowTokens = new List<string>();
                        bool isBlank = true;

                        for (int c = 0; c < bodyData.NumberOfColumns; c++)
                        {
                            string text = schedule.GetCellText(SectionType.Body, r, c);
                            rowTokens.Add(text);
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                isBlank = false;
                            }
                        }

                        if (!isBlank)
                        {
                            rows.Add(string.Join("||", rowTokens));
                        }
                    }

                    rawCleanRowsMap[schedule.Id.IntegerValue] = rows;
                }

                // Rolling back restores every schedule's original settings. AddScheduleSheet
                // depends on this, since it reads ShowGrandTotal and the grouped rows from the
                // restored schedule.
                t.RollBack();
            }

            // Results follow the order of selectedSchedules, which is the request order, so the
            // sheets appear in that order.
            foreach (var schedule in selectedSchedules)
            {
                int id = schedule.Id.IntegerValue;
                results.Add(new ScheduleExportDataModel(
                    schedule,
                    columnUnitsMap[id],
                    rawCleanRowsMap[id]));
            }

            return results;
        }

        /// <summary>
        /// Returns the first non-blank value under either of the two recognised project-name keys,
        /// upper-cased, or a fixed placeholder. Keys are compared here without regard to case, so
        /// the dictionary's own comparer does not matter.
        /// </summary>
        private static string ResolveProjectTitleForCover(Dictionary<string, string> projectInfo)
        {
            foreach (var e in projectInfo)
            {
                if (string.Equals(e.Key, "Project Name", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Key, "Nombre del Proyecto", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(e.Value))
                    {
                        return e.Value.ToUpperInvariant();
                    }
                }
            }

            return "UNNAMED PROJECT";
        }

        /// <summary>
        /// The cover sheet is inserted at position 1 before any schedule sheet is added, so it is
        /// always first. The workbook exists only in memory until SaveAs, which overwrites any
        /// existing file.
        /// </summary>
        private static void WriteWorkbook(
            string filePath,
            List<ScheduleExportDataModel> schedulesData,
            bool includeCoverSheet,
            Dictionary<string, string>? projectInfo)
        {
            using (var workbook = new XLWorkbook())
            {
                if (includeCoverSheet && projectInfo is not null)
                {
                    var coverWs = workbook.Worksheets.Add("Cover", 1);
                    coverWs.Style.Font.FontName = "Aptos";
                    coverWs.Style.Font.FontSize = 11;

                    string projTitle = ResolveProjectTitleForCover(projectInfo);
                    // With one schedule the title is that schedule's name; with several it is the
                    // project name taken from projectInfo.
                    string mainTitleText = schedulesData.Count == 1
                        ? schedulesData[0].Schedule.Name.ToUpperInvariant()
                        : projTitle;

                    coverWs.Cell(1, 1).Value = mainTitleText;
                    // The title spans the two columns that the key and value rows below use.
                    var mergeRange = coverWs.Range("A1:B1");
                    mergeRange.Merge();
                    coverWs.Cell(1, 1).Style.Font.Bold = true;
                    coverWs.Cell(1, 1).Style.Font.FontSize = 20;
                    mergeRange.Style.Border.BottomBorder = XLBorderStyleValues.Thick;
                    mergeRange.Style.Border.BottomBorderColor = XLColor.Black;

                    // Row 2 stays empty as a gap under the title. Each entry then takes one row,
                    // with the key in column A and the value in column B, in dictionary
                    // enumeration order.
                    int r = 3;
                    foreach (KeyValuePair<string, string> kvp in projectInfo)
                    {
                        var cellKey = coverWs.Cell(r, 1);
                        var cellVal = coverWs.Cell(r, 2);

                        cellKey.Value = kvp.Key;
                        cellVal.Value = kvp.Value;

                        cellKey.Style.Font.Bold = true;
                        cellKey.Style.Fill.BackgroundColor = XLColor.LightGray;
                        cellKey.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cellKey.Style.Border.OutsideBorderColor = XLColor.Black;
                        cellVal.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        cellVal.Style.Border.OutsideBorderColor = XLColor.Black;

                        r++;
                    }

                    coverWs.Columns().AdjustToContents();
                }

                foreach (var scheduleData in schedulesData)
                {
                    AddScheduleSheet(workbook, scheduleData);
                }

                workbook.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Builds one worksheet from the schedule in its restored state and sorts each non-blank
        /// body row into one of three kinds. Rows that match the next recorded clean row are plain
        /// rows. Rows that do not match are banded as group rows. When the schedule shows a grand
        /// total, the last non-blank row is treated as that total. Every non-blank row is written,
        /// whatever its kind.
        /// </summary>
        private static void AddScheduleSheet(XLWorkbook workbook, ScheduleExportDataModel dataModel)
        {
            var schedule = dataModel.Schedule;
            var columnUnits = dataModel.ColumnUnits;
            var cleanRows = dataModel.CleanRows;

            // Characters that Excel forbids in sheet names are removed, and the name is cut to
            // Excel's 31-character limit.
            string safeName = schedule.Name;
            foreach (char c in new[] { '\\', '/', '?', '*', '[', ']', ':' })
            {
                safeName = safeName.Replace(c.ToString(), "");
            }

            if (safeName.Length > 31)
            {
                safeName = safeName.Substring(0, 31);
            }

            // Name clashes in any letter case, as Excel compares sheet names, including with the
            // Cover sheet, get _1, _2 and so on, with the base shortened so the result stays
            // within 31 characters. Example: a 31-character name seen twice becomes its first 29
            // characters plus "_1".
            int dupCounter = 1;
            string finalName = safeName;
            while (workbook.Worksheets.Any(w => string.Equals(w.Name, finalName, StringComparison.OrdinalIgnoreCase)))
            {
                string suffix = "_" + dupCounter;
                int maxLength = 31 - suffix.Length;
                finalName = (safeName.Length > maxLength ? safeName.Substring(0, maxLength) : safeName) + suffix;
                dupCounter++;
            }

            var ws = workbook.Worksheets.Add(finalName);

            TableSectionData bodyData = schedule.GetTableData().GetSectionData(SectionType.Body);
            int rows = bodyData.NumberOfRows;
            int cols = bodyData.NumberOfColumns;

            int currentXlsRow = 1;
            var rowQueue = new Queue<string>(cleanRows);

            // Only when the restored schedule shows a grand total is its last non-blank body row
            // taken as that total; otherwise the index stays -1 and no row matches it.
            int totalRowRevitIndex = -1;
            if (schedule.Definition.ShowGrandTotal)
            {
                for (int r = rows - 1; r >= 0; r--)
                {
                    bool isBlank = true;
                    for (int c = 0; c < cols; c++)
                    {
                        if (!string.IsNullOrWhiteSpace(schedule.GetCellText(SectionType.Body, r, c)))
                        {
                            isBlank = false;
                            break;
                        }
                    }

                    if (!isBlank)
                    {
                        totalRowRevitIndex = r;
                        break;
                    }
                }
            }

            // totalRowXlsIndex records the sheet row of the grand total, and bandRows collects
            // the sheet rows that get the band style.
            int totalRowXlsIndex = -1;
            var bandRows = new List<int>();

            for (int r = 0; r < rows; r++)
            {
                var currentRowTokens = new List<string>();
                bool isActuallyBlank = true;

                for (int c = 0; c < cols; c++)
                {
                    string text = schedule.GetCellText(SectionType.Body, r, c);
                    currentRowTokens.Add(text);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        isActuallyBlank = false;
                    }
                }

                // Blank rows are skipped without advancing currentXlsRow, so the sheet has no
                // empty rows.
                if (isActuallyBlank)
                {
                    continue;
                }

                bool isGrandTotal = (r == totalRowRevitIndex);
                string currentMergedText = string.Join("||", currentRowTokens);

                // The queue holds the clean rows in order, and only its head is compared, so a
                // match consumes it and the next clean row becomes the target. Example: clean rows
                // [H, A, B] against live rows [H, G1, A, B, T], with the grand total shown,
                // dequeue H, A and B, band G1, and mark T as the total at sheet row 5.
                bool matchesCleanRow = false;
                if (rowQueue.Count > 0 && currentMergedText == rowQueue.Peek())
                {
                    matchesCleanRow = true;
                    rowQueue.Dequeue();
                }

                // The flag only decides banding: rows that neither matched a clean row nor are the
                // grand total go into bandRows, while every row that reaches this point is
                // written below.
                bool isBandRow = !matchesCleanRow && !isGrandTotal;

                if (isGrandTotal)
                {
                    totalRowXlsIndex = currentXlsRow;
                }

                if (isBandRow)
                {
                    bandRows.Add(currentXlsRow);
                }

                for (int c = 0; c < cols; c++)
                {
                    string textVal = currentRowTokens[c];
                    // Unit labels are removed before parsing so that "12.50 m²" reads as a number;
                    // only the parse sees this stripped text, and a cell that is not a number
                    // keeps its original text. Parsing tries the current culture first, then tries
                    // again under the invariant culture, where a comma before each group of three
                    // digits separates thousands and any other comma is turned into a point;
                    // NumberStyles.Float allows no group separators. Example: "12,50" and "1,200"
                    // fail under an English culture, then parse as 12.5 and 1200.
                    string cleanNumStr = textVal
                        .Replace("m²", "")
                        .Replace("m3", "")
                        .Replace("m", "")
                        .Trim();

                    bool isNumber = double.TryParse(cleanNumStr, NumberStyles.Float, CultureInfo.CurrentCulture, out double numVal);
                    if (!isNumber)
                    {
                        isNumber = HasDecimalComma(cleanNumStr)
                            ? double.TryParse(cleanNumStr.Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out numVal)
                            : double.TryParse(cleanNumStr, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out numVal);
                    }

                    var cell = ws.Cell(currentXlsRow, c + 1);
                    if (isNumber)
                    {
                        // The cell stores the plain number, and the unit returns only as a display
                        // format, so 12.5 in an area column shows as 12.50 m².
                        cell.Value = numVal;
                        if (columnUnits.ContainsKey(c))
                        {
                            cell.Style.NumberFormat.Format = "#,##0.00 \"" + columnUnits[c] + "\"";
                        }
                    }
                    else
                    {
                        cell.Value = textVal;
                    }
                }

                currentXlsRow++;
            }

            // currentXlsRow is one past the last written row, so lastRowUsed is 0 when every body
            // row was blank, and then no table styling is applied.
            int lastRowUsed = currentXlsRow - 1;
            if (lastRowUsed > 0)
            {
                // Later range styles override earlier ones on shared cells: the header row is
                // styled after the whole table, and band and total rows after that.
                var rangeTable = ws.Range(1, 1, lastRowUsed, cols);
                rangeTable.Style.Font.FontName = "Aptos Display";
                rangeTable.Style.Font.FontSize = 11;
                rangeTable.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                rangeTable.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                // Row 1 is always styled as the header row, whatever it contains.
                var topHeaderRange = ws.Range(1, 1, 1, cols);
                topHeaderRange.Style.Font.Bold = true;
                topHeaderRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                topHeaderRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                topHeaderRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                topHeaderRange.Style.Border.TopBorderColor = XLColor.Black;
                topHeaderRange.Style.Border.BottomBorderColor = XLColor.Black;
                topHeaderRange.Style.Border.LeftBorder = XLBorderStyleValues.Dotted;
                topHeaderRange.Style.Border.RightBorder = XLBorderStyleValues.Dotted;
                topHeaderRange.Style.Border.InsideBorder = XLBorderStyleValues.Dotted;
                topHeaderRange.Style.Border.LeftBorderColor = XLColor.Black;
                topHeaderRange.Style.Border.RightBorderColor = XLColor.Black;
                topHeaderRange.Style.Border.InsideBorderColor = XLColor.Black;
            }

            // If row 1 was banded, the band style replaces its dotted side borders and keeps its
            // gray fill.
            foreach (int r in bandRows)
            {
                var bandRange = ws.Range(r, 1, r, cols);
                bandRange.Style.Font.Bold = true;
                bandRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                bandRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                bandRange.Style.Border.TopBorderColor = XLColor.Black;
                bandRange.Style.Border.BottomBorderColor = XLColor.Black;
                bandRange.Style.Border.LeftBorder = XLBorderStyleValues.None;
                bandRange.Style.Border.RightBorder = XLBorderStyleValues.None;
                bandRange.Style.Border.InsideBorder = XLBorderStyleValues.None;
            }

            // The total row gets the gray fill and thin top and bottom lines; it is never in
            // bandRows, because isGrandTotal keeps it out.
            if (totalRowXlsIndex != -1)
            {
                var totalRange = ws.Range(totalRowXlsIndex, 1, totalRowXlsIndex, cols);
                totalRange.Style.Font.Bold = true;
                totalRange.Style.Fill.BackgroundColor = XLColor.LightGray;
                totalRange.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                totalRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                totalRange.Style.Border.TopBorderColor = XLColor.Black;
                totalRange.Style.Border.BottomBorderColor = XLColor.Black;
                totalRange.Style.Border.LeftBorder = XLBorderStyleValues.None;
                totalRange.Style.Border.RightBorder = XLBorderStyleValues.None;
                totalRange.Style.Border.InsideBorder = XLBorderStyleValues.None;
            }

            // Column widths are fitted after all values and number formats are set, so the unit
            // labels are counted in the width.
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Carries one schedule's recorded units and clean rows from the rolled-back pass to
        /// AddScheduleSheet, which reads the schedule itself again in its restored form.
        /// </summary>
        private sealed class ScheduleExportDataModel
        {
            public ViewSchedule Schedule { get; }
            public Dictionary<int, string> ColumnUnits { get; }
            public List<string> CleanRows { get; }

            public ScheduleExportDataModel(ViewSchedule schedule, Dictionary<int, string> columnUnits, List<string> cleanRows)
            {
                Schedule = schedule;
                ColumnUnits = columnUnits;
                CleanRows = cleanRows;
            }
        }
    }
}
