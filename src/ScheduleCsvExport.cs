/*
 * Writes one Revit schedule to a UTF-8 CSV file. Run validates the path and its extension, makes
 * sure the output directory exists, and resolves the schedule by name through FindSchedule. If a
 * cover block is wanted but no details were passed, it takes the defaults from
 * ScheduleExcelExport, then calls WriteCsv. Every failure comes back as an anonymous object with
 * an error string rather than as an exception. Success returns ok, the full output path and the
 * name of the schedule that matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Ixrorix.Bridge
{
    internal static class ScheduleCsvExport
    {
        /// <summary>
        /// Exports a single Revit schedule view to a UTF-8 CSV file (header and body sections).
        /// Optional <paramref name="includeCoverSheet"/> writes Project Information as a header block.
        /// </summary>
        public static object Run(
            Document doc,
            string filePath,
            string? scheduleName,
            bool includeCoverSheet,
            Dictionary<string, string>? projectInfo)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return new { error = "file_path is required." };
            }

            // The extension test ignores case, so "OUT.CSV" passes; a path with no extension fails
            // here.
            if (!string.Equals(Path.GetExtension(filePath), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                return new { error = "file_path must end with .csv" };
            }

            // GetFullPath resolves a relative path against the process working directory; a bare
            // root such as "C:\" gives a null directory and is rejected.
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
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

            if (string.IsNullOrWhiteSpace(scheduleName))
            {
                return new { error = "schedule_name is required." };
            }

            // The trimmed name is used for lookup and in the error text, but the success result
            // reports the schedule's real name, which can differ when only a partial match was
            // found.
            ViewSchedule? schedule = FindSchedule(doc, scheduleName.Trim());
            if (schedule is null)
            {
                return new { error = "No schedule found matching '" + scheduleName.Trim() + "'." };
            }

            // A non-empty dictionary passed by the caller is used as is; only a null or empty one
            // is replaced by the document's Project Information.
            if (includeCoverSheet && (projectInfo is null || projectInfo.Count == 0))
            {
                projectInfo = ScheduleExcelExport.BuildDefaultProjectInfo(doc);
            }

            try
            {
                // Write failures such as a locked file or denied access come back here as an error
                // result instead of propagating.
                WriteCsv(filePath, schedule, includeCoverSheet, projectInfo);
            }
            catch (Exception ex)
            {
                return new { error = "CSV export failed: " + ex.Message };
            }

            return new
            {
                ok = true,
                output_path = Path.GetFullPath(filePath),
                schedule = schedule.Name,
            };
        }

        /// <summary>
        /// Templates and schedules whose names contain '&lt;' are never candidates. An exact
        /// case-insensitive match wins; otherwise the first schedule in collector order whose name
        /// contains the text is returned. Example: "door" returns a schedule named "Door" even if
        /// "Door Schedule" comes first.
        /// </summary>
        private static ViewSchedule? FindSchedule(Document doc, string nameTrim)
        {
            var valid = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && !vs.Name.Contains("<"))
                .ToList();

            return valid.FirstOrDefault(s => string.Equals(s.Name, nameTrim, StringComparison.OrdinalIgnoreCase))
                ?? valid.FirstOrDefault(s => s.Name.IndexOf(nameTrim, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static void WriteCsv(
            string filePath,
            ViewSchedule schedule,
            bool includeCoverSheet,
            Dictionary<string, string>? projectInfo)
        {
            // The whole file is built in memory and written once, so a failure while reading cells
            // leaves any existing file untouched.
            var sb = new StringBuilder();

            // The cover block is key,value lines framed by two marker lines, with a blank line
            // before the schedule data.
            if (includeCoverSheet && projectInfo is not null)
            {
                sb.AppendLine("--- PROJECT INFORMATION ---");
                foreach (var kvp in projectInfo)
                {
                    sb.AppendLine(EscapeForCsv(kvp.Key) + "," + EscapeForCsv(kvp.Value));
                }

                sb.AppendLine();
                sb.AppendLine("--- SCHEDULE DATA ---");
            }

            var tableData = schedule.GetTableData();
            var header = tableData.GetSectionData(SectionType.Header);
            var body = tableData.GetSectionData(SectionType.Body);

            // Header rows and body rows are written back to back with no separator; each row has
            // as many fields as its own section has columns, so the two parts can differ in width.
            if (header is not null)
            {
                for (int r = 0; r < header.NumberOfRows; r++)
                {
                    var cells = new List<string>();
                    for (int c = 0; c < header.NumberOfColumns; c++)
                    {
                        string text = schedule.GetCellText(SectionType.Header, r, c);
                        cells.Add(EscapeForCsv(text));
                    }

                    sb.AppendLine(string.Join(",", cells));
                }
            }

            if (body is not null)
            {
                for (int r = 0; r < body.NumberOfRows; r++)
                {
                    var cells = new List<string>();
                    for (int c = 0; c < body.NumberOfColumns; c++)
                    {
                        string text = schedule.GetCellText(SectionType.Body, r, c);
                        cells.Add(EscapeForCsv(text));
                    }

                    sb.AppendLine(string.Join(",", cells));
                }
            }

            // Encoding.UTF8 writes a byte-order mark, and any existing file at the path is
            // overwritten.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Every field is quoted and embedded quotes are doubled, so commas and line breaks in cell
        /// text stay inside one field. Example: He said "hi" becomes "He said ""hi""". Null and
        /// empty input both give a bare pair of quotes.
        /// </summary>
        private static string EscapeForCsv(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "\"\"";
            }

            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
