/*
 * Answers questions about an open Revit document and makes a small set of guarded edits, returning
 * anonymous objects with snake_case members meant for JSON serialization. Every public entry point
 * first calls EnsureDoc. Query methods then run FilteredElementCollector results through LINQ
 * filters and the Page helper, while the selection methods drive the UIDocument selection and
 * active view. Every edit follows one pattern: validate the input, return a preview unless dry_run
 * is false and confirm is true, make the change inside a named Transaction, and append a line
 * through WriteAudit. Errors come back as objects with an error member rather than as exceptions,
 * except when no document is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Ixrorix.Bridge
{
    /// <summary>
    /// Stateless: every method takes the document or UI document as an argument, so calls can come
    /// in any order, and the only shared value is the selection cap below.
    /// </summary>
    public static class RevitQueries
    {
        /// <summary>
        /// Upper bound on how many element ids one UI selection may hold. It also caps the warning
        /// descriptions in GetWarningsSummary and the limits of SelectByCategory, ZoomToWarning and
        /// ZoomToRoom.
        /// </summary>
        private const int MaxUiSelection = 250;

        /// <summary>
        /// Flat snapshot of project information and the application version fields. element_count
        /// counts every non-type element in the document, so each call walks the whole model.
        /// </summary>
        public static object GetModelInfo(Document doc)
        {
            EnsureDoc(doc);
            ProjectInfo pi = doc.ProjectInformation;
            return new
            {
                title = doc.Title,
                path = doc.PathName,
                project_name = pi.Name,
                project_number = pi.Number,
                project_address = pi.Address,
                client_name = pi.ClientName,
                building_name = pi.BuildingName,
                author = pi.Author,
                revit_version = doc.Application.VersionNumber,
                revit_build = doc.Application.VersionBuild,
                element_count = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount(),
                is_workshared = doc.IsWorkshared
            };
        }

        public static object GetProjectSummary(Document doc, int sampleLimit)
        {
            EnsureDoc(doc);
            // Clamps the sample size to 1..25, so 0 becomes 1 and 100 becomes 25. Each sampled
            // list below is cut to that length after its own ordering.
            sampleLimit = Math.Min(Math.Max(sampleLimit, 1), 25);

            // Warnings are fetched once and reused for both the total and the grouped top
            // descriptions.
            IList<FailureMessage> warnings = doc.GetWarnings();
            List<RevitLinkInstance> links = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();

            // Warnings without description text share one placeholder group. Groups are ordered by
            // size, so the most frequent warning text comes first.
            return new
            {
                ok = true,
                generated_utc = DateTime.UtcNow,
                model = GetModelInfo(doc),
                top_categories = GetCategoryCounts(doc).Take(sampleLimit).ToList(),
                levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).Take(sampleLimit)
                    .Select(l => new { id = l.Id.IntegerValue, name = l.Name }).ToList(),
                warnings = new
                {
                    total_count = warnings.Count,
                    top_descriptions = warnings.GroupBy(w => w.GetDescriptionText() ?? "(no description)")
                        .OrderByDescending(g => g.Count()).Take(sampleLimit)
                        .Select(g => new { description = g.Key, count = g.Count() }).ToList()
                },
                links = new { total_count = links.Count, loaded_count = links.Count(l => SafeLinkLoaded(l)) },
                sheets_sample = GetSheetRows(doc).Take(sampleLimit).ToList(),
                views_sample = GetViewRows(doc).Take(sampleLimit).ToList(),
                schedules_sample = GetScheduleRows(doc).Take(sampleLimit).ToList()
            };
        }

        /// <summary>
        /// Unlike GetProjectSummary, this returns counts only. Category counts are capped at 15,
        /// and templates are removed before printable views are counted.
        /// </summary>
        public static object GetModelHealthSummary(Document doc)
        {
            EnsureDoc(doc);
            IList<FailureMessage> warnings = doc.GetWarnings();
            List<object> categoryCounts = GetCategoryCounts(doc).Take(15).ToList();
            List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
            List<ViewSchedule> schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(s => !s.IsTemplate).ToList();
            List<RevitLinkInstance> links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();

            // The signals array always holds exactly three strings, one per check, and each picks
            // either the problem text or the all-clear text. An empty sheet is one with no placed
            // views.
            return new
            {
                ok = true,
                generated_utc = DateTime.UtcNow,
                warning_count = warnings.Count,
                unique_warning_descriptions = warnings.Select(w => w.GetDescriptionText() ?? "").Distinct().Count(),
                top_categories = categoryCounts,
                link_count = links.Count,
                unloaded_link_count = links.Count(l => !SafeLinkLoaded(l)),
                workshared = doc.IsWorkshared,
                sheet_count = sheets.Count,
                empty_sheet_count = sheets.Count(s => s.GetAllPlacedViews().Count == 0),
                printable_view_count = views.Count(v => v.CanBePrinted),
                schedule_count = schedules.Count,
                signals = new[]
                {
                    warnings.Count > 0 ? "model_has_warnings" : "no_warnings_reported",
                    links.Any(l => !SafeLinkLoaded(l)) ? "unloaded_links_present" : "all_links_loaded_or_no_links",
                    sheets.Any(s => s.GetAllPlacedViews().Count == 0) ? "empty_sheets_present" : "no_empty_sheets_detected"
                }
            };
        }

        /// <summary>
        /// Returns every category that has at least one non-type element, largest first, with no
        /// cap.
        /// </summary>
        public static object GetCategories(Document doc)
        {
            EnsureDoc(doc);
            return GetCategoryCounts(doc);
        }

        /// <summary>
        /// Levels come back lowest first. Level.Elevation is in feet, so multiplying by 304.8 gives
        /// millimetres; for example, 10 ft gives 3048 mm.
        /// </summary>
        public static object GetLevels(Document doc)
        {
            EnsureDoc(doc);
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new
                {
                    id = l.Id.IntegerValue,
                    name = l.Name,
                    elevation_mm = Math.Round(l.Elevation * 304.8, 3),
                    elevation_ft = Math.Round(l.Elevation, 4)
                }).ToList();
        }

        /// <summary>
        /// Limit is clamped to 1..1000. Rooms with zero area, which covers unplaced or unenclosed
        /// rooms, are dropped. Area is square feet times 0.092903, so 100 ft² becomes 9.290 m², and
        /// perimeter is feet times 0.3048.
        /// </summary>
        public static object GetRooms(Document doc, int limit)
        {
            EnsureDoc(doc);
            limit = Math.Min(Math.Max(limit, 1), 1000);
            // The SpatialElement class also covers areas and spaces, so OfType keeps only rooms.
            // Rooms without a level sort first because their sort key is null.
            return new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>()
                .Where(r => r.Area > 0)
                .OrderBy(r => r.Level?.Name).ThenBy(r => r.Number)
                .Take(limit)
                .Select(r => new
                {
                    id = r.Id.IntegerValue,
                    name = r.Name,
                    number = r.Number,
                    level = r.Level?.Name ?? "",
                    area_m2 = Math.Round(r.Area * 0.092903, 3),
                    perimeter_m = Math.Round(r.Perimeter * 0.3048, 3),
                    department = r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString() ?? ""
                }).ToList();
        }

        /// <summary>
        /// Pages over all non-type elements. When a category is given, only elements whose category
        /// name equals it, ignoring case, are kept; a blank category means every category.
        /// </summary>
        public static object GetElementsByCategory(Document doc, string category, int limit, int offset)
        {
            EnsureDoc(doc);
            // Limit is clamped to 1..500 and negative offsets become 0 before paging.
            limit = Math.Min(Math.Max(limit, 1), 500);
            offset = Math.Max(offset, 0);

            IEnumerable<Element> elements = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            if (!string.IsNullOrWhiteSpace(category))
            {
                elements = elements.Where(e => e.Category != null
                    && string.Equals(e.Category.Name, category, StringComparison.OrdinalIgnoreCase));
            }

            // The full filtered list is materialized so that total_count is exact and Page can
            // derive has_more from it.
            List<Element> all = elements.ToList();
            return Page(all.Skip(offset).Take(limit).Select(e => new
            {
                id = e.Id.IntegerValue,
                name = e.Name,
                category = e.Category?.Name ?? "(none)",
                type_id = e.GetTypeId()?.IntegerValue ?? -1,
                level = GetLevelName(doc, e),
                location = GetLocation(e)
            }).ToList(), all.Count, limit, offset);
        }

        /// <summary>
        /// Looks up a single element by integer id. A missing id yields an error object instead of
        /// an exception.
        /// </summary>
        public static object GetElementDetails(Document doc, int elementId)
        {
            EnsureDoc(doc);
            Element elem = doc.GetElement(new ElementId(elementId));
            if (elem == null)
            {
                return new { error = "Element " + elementId + " was not found." };
            }

            // fi is null for elements that are not family instances, such as walls, which leaves
            // family_name empty.
            FamilyInstance fi = elem as FamilyInstance;
            // The workset name is read only for workshared documents and is empty otherwise.
            // Phases are reported as display strings rather than raw element ids.
            return new
            {
                id = elem.Id.IntegerValue,
                name = elem.Name,
                category = elem.Category?.Name ?? "(none)",
                type_id = elem.GetTypeId()?.IntegerValue ?? -1,
                type_name = GetTypeName(doc, elem),
                family_name = fi?.Symbol?.FamilyName ?? "",
                level = GetLevelName(doc, elem),
                location = GetLocation(elem),
                phase_created = elem.get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsValueString() ?? "",
                phase_demolished = elem.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsValueString() ?? "",
                workset = doc.IsWorkshared ? (doc.GetWorksetTable().GetWorkset(elem.WorksetId))?.Name ?? "" : ""
            };
        }

        /// <summary>
        /// Lists the instance parameters and, when the element has a type, that type's parameters.
        /// Each entry has the raw value, display string, storage type, read-only flag and group.
        /// </summary>
        public static object GetElementParameters(Document doc, int elementId)
        {
            EnsureDoc(doc);
            Element elem = doc.GetElement(new ElementId(elementId));
            if (elem == null)
            {
                return new { error = "Element " + elementId + " was not found." };
            }

            List<object> instanceParams = new List<object>();
            // Each parameter is read in its own try block, so a parameter that throws while being
            // read is left out instead of failing the whole list.
            foreach (Parameter p in elem.Parameters)
            {
                try
                {
                    instanceParams.Add(new
                    {
                        name = p.Definition.Name,
                        value = GetParamValue(p),
                        value_string = p.AsValueString() ?? "",
                        storage_type = p.StorageType.ToString(),
                        is_read_only = p.IsReadOnly,
                        group = GetParameterGroupName(p.Definition)
                    });
                }
                catch
                {
                }
            }

            List<object> typeParams = new List<object>();
            // For an element with no type, GetTypeId gives InvalidElementId and GetElement returns
            // null, so type_parameters stays empty.
            Element elemType = doc.GetElement(elem.GetTypeId());
            if (elemType != null)
            {
                foreach (Parameter p in elemType.Parameters)
                {
                    try
                    {
                        typeParams.Add(new
                        {
                            name = p.Definition.Name,
                            value = GetParamValue(p),
                            value_string = p.AsValueString() ?? "",
                            storage_type = p.StorageType.ToString(),
                            is_read_only = p.IsReadOnly,
                            group = GetParameterGroupName(p.Definition)
                        });
                    }
                    catch
                    {
                    }
                }
            }

            return new
            {
                element_id = elementId,
                element_name = elem.Name,
                instance_parameters = instanceParams,
                type_parameters = typeParams
            };
        }

        /// <summary>
        /// Every filter is optional, the filters combine with AND, and all text matches ignore
        /// case. category and level must match exactly, while name_contains, family_contains,
        /// type_contains and parameter_value match substrings.
        /// </summary>
        public static object SearchElements(Document doc, IReadOnlyDictionary<string, string> filters)
        {
            EnsureDoc(doc);
            string category = filters.TryGetValue("category", out string cat) ? cat : "";
            string paramName = filters.TryGetValue("parameter_name", out string pName) ? pName : "";
            string paramValue = filters.TryGetValue("parameter_value", out string pVal) ? pVal : "";
            string levelName = filters.TryGetValue("level", out string lvl) ? lvl : "";
            string nameContains = filters.TryGetValue("name_contains", out string nc) ? nc : "";
            string familyContains = filters.TryGetValue("family_contains", out string fc) ? fc : "";
            string typeContains = filters.TryGetValue("type_contains", out string tc) ? tc : "";
            // limit and offset arrive as strings. A missing or non-numeric value falls back to 50
            // or 0, and the clamps below then apply, so limit=abc gives 50 and limit=9999 gives
            // 500.
            int limit = filters.TryGetValue("limit", out string lim) && int.TryParse(lim, out int limVal) ? limVal : 50;
            int offset = filters.TryGetValue("offset", out string off) && int.TryParse(off, out int offVal) ? offVal : 0;

            limit = Math.Min(Math.Max(limit, 1), 500);
            offset = Math.Max(offset, 0);

            // The Where clauses below only compose a lazy query. Nothing runs until ToList, and
            // then each element is tested against every active filter in order.
            IEnumerable<Element> elements = new FilteredElementCollector(doc).WhereElementIsNotElementType();

            if (!string.IsNullOrWhiteSpace(category))
            {
                elements = elements.Where(e => e.Category != null
                    && string.Equals(e.Category.Name, category, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(levelName))
            {
                // Level matching uses GetLevelName. An element with none of its three level
                // parameters gets an empty name and never matches a non-blank level.
                elements = elements.Where(e => string.Equals(GetLevelName(doc, e), levelName, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(nameContains))
            {
                elements = elements.Where(e => (e.Name ?? "").IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (!string.IsNullOrWhiteSpace(familyContains))
            {
                // Only FamilyInstance elements have a family name here. Any other element gets an
                // empty string and is excluded whenever family_contains is set.
                elements = elements.Where(e =>
                {
                    string fam = (e as FamilyInstance)?.Symbol?.FamilyName ?? "";
                    return fam.IndexOf(familyContains, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }

            if (!string.IsNullOrWhiteSpace(typeContains))
            {
                elements = elements.Where(e => GetTypeName(doc, e).IndexOf(typeContains, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (!string.IsNullOrWhiteSpace(paramName))
            {
                // LookupParameter finds a parameter by display name. A name alone keeps any
                // element that has that parameter. With a value, the display string is searched
                // first, then the raw string, as a substring: a display string of 3000 mm also
                // matches parameter_value 300.
                elements = elements.Where(e =>
                {
                    Parameter p = e.LookupParameter(paramName);
                    if (p == null)
                    {
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(paramValue))
                    {
                        return true;
                    }
                    string val = p.AsValueString() ?? p.AsString() ?? "";
                    return val.IndexOf(paramValue, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }

            // Filtering runs over the whole model here, before paging takes one window out of the
            // results.
            List<Element> filtered = elements.ToList();
            return Page(filtered.Skip(offset).Take(limit).Select(e => new
            {
                id = e.Id.IntegerValue,
                name = e.Name,
                category = e.Category?.Name ?? "(none)",
                level = GetLevelName(doc, e),
                type_name = GetTypeName(doc, e)
            }).ToList(), filtered.Count, limit, offset);
        }

        /// <summary>
        /// Counts warnings per description text. Returns the total, the number of distinct texts
        /// and the 250 most frequent descriptions.
        /// </summary>
        public static object GetWarningsSummary(Document doc)
        {
            EnsureDoc(doc);
            IList<FailureMessage> warnings = doc.GetWarnings();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (FailureMessage w in warnings)
            {
                string txt = w.GetDescriptionText() ?? "(no description)";
                // The first occurrence of a text gets 1 from the ternary; later occurrences add
                // one to the stored count.
                counts[txt] = counts.TryGetValue(txt, out int c) ? c + 1 : 1;
            }

            return new
            {
                total_count = warnings.Count,
                unique_descriptions = counts.Count,
                by_description = counts.OrderByDescending(kv => kv.Value).Take(MaxUiSelection)
                    .Select(kv => new { description = kv.Key, count = kv.Value }).ToList()
            };
        }

        /// <summary>
        /// One row per link instance, ordered by instance name. Several instances of the same link
        /// type report the same path.
        /// </summary>
        public static object GetLinkedRvtFiles(Document doc)
        {
            EnsureDoc(doc);
            return new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .OrderBy(i => i.Name)
                .Select(inst =>
                {
                    string linkPath = "";
                    // The path comes from the instance's RevitLinkType. When that type cannot be
                    // resolved, the path stays empty.
                    RevitLinkType lt = doc.GetElement(inst.GetTypeId()) as RevitLinkType;
                    if (lt != null)
                    {
                        linkPath = GetRevitLinkPath(lt);
                    }
                    bool loaded = false;
                    // GetLinkDocument returns null for an unloaded link, and an exception is
                    // treated the same as not loaded.
                    try
                    {
                        loaded = inst.GetLinkDocument() != null;
                    }
                    catch
                    {
                        loaded = false;
                    }

                    return new
                    {
                        id = inst.Id.IntegerValue,
                        name = inst.Name,
                        path = linkPath,
                        loaded,
                        pinned = inst.Pinned
                    };
                }).ToList();
        }

        /// <summary>
        /// Converts the link type's external file reference into a user-visible absolute path
        /// string. A missing reference or any API exception yields an empty string.
        /// </summary>
        private static string GetRevitLinkPath(RevitLinkType lt)
        {
            try
            {
                ExternalFileReference fileRef = lt.GetExternalFileReference();
                if (fileRef == null)
                {
                    return "";
                }

                return ModelPathUtils.ConvertModelPathToUserVisiblePath(fileRef.GetAbsolutePath());
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A document that is not workshared returns the flag false, a message and an empty array,
        /// so callers always get a worksets member.
        /// </summary>
        public static object GetWorksets(Document doc)
        {
            EnsureDoc(doc);
            if (!doc.IsWorkshared)
            {
                return new { is_workshared = false, message = "Document is not workshared.", worksets = Array.Empty<object>() };
            }

            // Only user and view worksets are listed; the collector's other workset kinds are
            // dropped, and the rest are sorted by name.
            var rows = new FilteredWorksetCollector(doc).Cast<Workset>()
                .Where(ws => ws.Kind == WorksetKind.UserWorkset || ws.Kind == WorksetKind.ViewWorkset)
                .OrderBy(ws => ws.Name)
                .Select(ws => new
                {
                    id = ws.Id.IntegerValue,
                    name = ws.Name,
                    kind = ws.Kind.ToString(),
                    owner = SafeWorksetOwner(ws),
                    is_open = ws.IsOpen
                }).ToList();

            return new { is_workshared = true, worksets = rows };
        }

        /// <summary>
        /// Reading Owner can throw or return null. Both become an empty string, so one workset
        /// cannot break the list.
        /// </summary>
        private static string SafeWorksetOwner(Workset ws)
        {
            try
            {
                return ws.Owner ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sheets, views and schedules page the same way: build every row, clamp offset to at least
        /// 0 and limit to 1..500, then let Page report totals. Page repeats the clamps, so the
        /// echoed limit and offset are the ones actually used; limit 0 is echoed as 1.
        /// </summary>
        public static object GetSheets(Document doc, int limit, int offset)
        {
            EnsureDoc(doc);
            List<object> rows = GetSheetRows(doc);
            return Page(rows.Skip(Math.Max(offset, 0)).Take(Math.Min(Math.Max(limit, 1), 500)).ToList(), rows.Count, limit, offset);
        }

        public static object GetViews(Document doc, int limit, int offset)
        {
            EnsureDoc(doc);
            List<object> rows = GetViewRows(doc);
            return Page(rows.Skip(Math.Max(offset, 0)).Take(Math.Min(Math.Max(limit, 1), 500)).ToList(), rows.Count, limit, offset);
        }

        public static object GetSchedules(Document doc, int limit, int offset)
        {
            EnsureDoc(doc);
            List<object> rows = GetScheduleRows(doc);
            return Page(rows.Skip(Math.Max(offset, 0)).Take(Math.Min(Math.Max(limit, 1), 500)).ToList(), rows.Count, limit, offset);
        }

        /// <summary>
        /// Works in two passes. The first counts placed instances per type id; the second groups
        /// all loaded family types by family name and category and adds up their types' counts.
        /// </summary>
        public static object GetFamiliesSummary(Document doc, int limit)
        {
            EnsureDoc(doc);
            limit = Math.Min(Math.Max(limit, 1), 500);

            Dictionary<int, int> instanceCounts = new Dictionary<int, int>();
            foreach (FamilyInstance inst in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                // A type id of -1, which comes from InvalidElementId, is skipped, so only
                // instances with a real type are counted.
                int typeId = inst.GetTypeId()?.IntegerValue ?? -1;
                if (typeId >= 0)
                {
                    instanceCounts[typeId] = instanceCounts.TryGetValue(typeId, out int c) ? c + 1 : 1;
                }
            }

            // Grouping by both family and category keeps families that share a name across
            // categories as separate rows. For example, a family whose type A is placed 3 times
            // and whose type B is never placed gives type_count 2 and placed_instance_count 3.
            // Rows sort by placed count, then by family name, and at most eight type names are
            // sampled.
            List<object> rows = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .GroupBy(s => new { family = s.FamilyName ?? "", category = s.Category?.Name ?? "(none)" })
                .Select(g => new
                {
                    family_name = g.Key.family,
                    category = g.Key.category,
                    type_count = g.Count(),
                    placed_instance_count = g.Sum(s => instanceCounts.TryGetValue(s.Id.IntegerValue, out int c) ? c : 0),
                    sample_type_names = g.Select(s => s.Name).OrderBy(n => n).Take(8).ToList()
                }).OrderByDescending(r => r.placed_instance_count).ThenBy(r => r.family_name).Take(limit).Cast<object>().ToList();

            return new { total_returned = rows.Count, families = rows };
        }

        /// <summary>
        /// Lists element types of both loadable and system families. Category and family filters
        /// are trimmed substring matches here, not exact names, so category door matches Doors.
        /// </summary>
        public static object GetFamilyTypesDetailed(Document doc, string category, string familyName, int limit)
        {
            EnsureDoc(doc);
            limit = Math.Min(Math.Max(limit, 1), 1000);

            category = (category ?? "").Trim();
            familyName = (familyName ?? "").Trim();

            // Types without a category are excluded first, which also keeps the later
            // Category.Name calls in the filters and the sort away from null.
            IEnumerable<ElementType> q = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                .Where(t => t.Category != null);

            if (!string.IsNullOrWhiteSpace(category))
            {
                q = q.Where(t => t.Category.Name.IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            if (!string.IsNullOrWhiteSpace(familyName))
            {
                q = q.Where(t => (t.FamilyName ?? "").IndexOf(familyName, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            List<object> rows = q.OrderBy(t => t.Category.Name).ThenBy(t => t.FamilyName).ThenBy(t => t.Name)
                .Take(limit)
                .Select(t =>
                {
                    int id = t.Id.IntegerValue;
                    string cat = t.Category.Name;
                    string fam = t.FamilyName ?? "";
                    return (object)new
                    {
                        // family_id is filled only for FamilySymbol types, which belong to a
                        // Family element. Every other ElementType is reported as a system family
                        // with a null family_id.
                        id,
                        category = cat,
                        family_name = fam,
                        family_id = t is FamilySymbol fs ? (int?)fs.Family.Id.IntegerValue : null,
                        type_name = t.Name,
                        is_system_family = !(t is FamilySymbol)
                    };
                }).ToList();

            return new { total_returned = rows.Count, types = rows };
        }

        /// <summary>
        /// Renames one element type. Checks run in this order: read-only document, type lookup,
        /// non-blank trimmed name, then a name clash within the same family. The change is
        /// committed only when dryRun is false and confirm is true.
        /// </summary>
        public static object RenameFamilyType(Document doc, int typeId, string newName, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; type changes are not allowed." };
            }

            ElementType elemType = doc.GetElement(new ElementId(typeId)) as ElementType;
            if (elemType == null)
            {
                return new { error = "Family type " + typeId + " was not found." };
            }

            newName = (newName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(newName))
            {
                return new { error = "new_name is required." };
            }

            // The clash check is skipped when the new name equals the current one ignoring case.
            // This allows a case-only rename such as type a to Type A.
            if (!string.Equals(elemType.Name, newName, StringComparison.OrdinalIgnoreCase) && FamilyTypeNameExists(doc, elemType, newName))
            {
                return new { error = "A type named '" + newName + "' already exists in family '" + elemType.FamilyName + "'." };
            }

            // Either dryRun or a missing confirm produces a preview, and requires_confirmation
            // tells the caller whether confirm was the reason. The audit records dry_run as true
            // in both cases because nothing was committed.
            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    type_id = typeId,
                    category = elemType.Category?.Name ?? "",
                    family_name = elemType.FamilyName ?? "",
                    current_name = elemType.Name,
                    new_name = newName
                };
                WriteAudit(doc, "rename_family_type", true, confirm, "dry_run", preview);
                return preview;
            }

            // The old name is captured before the transaction so the result can still report it
            // after Name has been overwritten.
            string oldName = elemType.Name;
            try
            {
                // The rename must run inside an open Transaction. If setting Name throws, the
                // transaction is disposed without being committed, and the error message is
                // returned with no audit line.
                using (Transaction tx = new Transaction(doc, "Ixrorix rename family type"))
                {
                    tx.Start();
                    elemType.Name = newName;
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                return new { error = "Could not rename type: " + ex.Message };
            }

            object result = new
            {
                ok = true,
                dry_run = false,
                type_id = typeId,
                family_name = elemType.FamilyName ?? "",
                old_name = oldName,
                new_name = newName
            };
            WriteAudit(doc, "rename_family_type", false, confirm, "committed", result);
            return result;
        }

        /// <summary>
        /// Same flow as RenameFamilyType, applied to a Family element. Name clashes are checked
        /// only among families of the same family category.
        /// </summary>
        public static object RenameFamily(Document doc, int familyId, string newName, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; family changes are not allowed." };
            }

            Family family = doc.GetElement(new ElementId(familyId)) as Family;
            if (family == null)
            {
                return new { error = "Family " + familyId + " was not found." };
            }

            newName = (newName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(newName))
            {
                return new { error = "new_name is required." };
            }

            if (!string.Equals(family.Name, newName, StringComparison.OrdinalIgnoreCase) && FamilyNameExists(doc, family, newName))
            {
                return new { error = "A family named '" + newName + "' already exists in category '" + family.FamilyCategory?.Name + "'." };
            }

            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    family_id = familyId,
                    category = family.FamilyCategory?.Name ?? "",
                    current_name = family.Name,
                    new_name = newName
                };
                WriteAudit(doc, "rename_family", true, confirm, "dry_run", preview);
                return preview;
            }

            string oldName = family.Name;
            try
            {
                using (Transaction tx = new Transaction(doc, "Ixrorix rename family"))
                {
                    tx.Start();
                    family.Name = newName;
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // A failed rename returns the API message plus a hint about system families. No
                // audit line is written on failure.
                return new { error = "Could not rename family: " + ex.Message + ". System families (e.g. Basic Wall, Floor) usually can't be renamed this way — try renaming its types instead." };
            }

            object result = new
            {
                ok = true,
                dry_run = false,
                family_id = familyId,
                old_name = oldName,
                new_name = newName
            };
            WriteAudit(doc, "rename_family", false, confirm, "committed", result);
            return result;
        }

        /// <summary>
        /// Looks for another type of the same runtime class and the same family name, compared
        /// ignoring case, whose name already equals newName. The type being renamed is excluded by
        /// id.
        /// </summary>
        private static bool FamilyTypeNameExists(Document doc, ElementType elemType, string newName)
        {
            return new FilteredElementCollector(doc).OfClass(elemType.GetType()).Cast<ElementType>()
                .Where(t => t.Id != elemType.Id && string.Equals(t.FamilyName, elemType.FamilyName, StringComparison.OrdinalIgnoreCase))
                .Any(t => string.Equals(t.Name, newName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks for a different Family with the same family category id whose name equals newName,
        /// ignoring case.
        /// </summary>
        private static bool FamilyNameExists(Document doc, Family family, string newName)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.Id != family.Id && f.FamilyCategory?.Id == family.FamilyCategory?.Id)
                .Any(f => string.Equals(f.Name, newName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reports naming issues in three lists, each cut to limit after filtering, so the issue
        /// counts are capped at limit too. Sheets are checked only for a blank number or name. The
        /// prefix rule applies to printable non-template views and to non-template schedules.
        /// </summary>
        public static object GetNamingAudit(Document doc, string requiredPrefix, int limit)
        {
            EnsureDoc(doc);
            limit = Math.Min(Math.Max(limit, 1), 500);
            requiredPrefix = (requiredPrefix ?? "").Trim();

            // A name fails the prefix rule only when a prefix is set and the name is not blank.
            // With prefix A-, both A-Level 1 and a-level 1 pass and Level 1 fails.
            bool PrefixMismatch(string value) => !string.IsNullOrWhiteSpace(requiredPrefix) && !string.IsNullOrWhiteSpace(value) && !value.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase);

            // A missing number takes precedence, so a sheet with neither number nor name reports
            // only missing_sheet_number. Rows with an empty issue are dropped.
            List<object> sheetIssues = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => new
                {
                    id = s.Id.IntegerValue,
                    kind = "sheet",
                    number = s.SheetNumber,
                    name = s.Name,
                    issue = string.IsNullOrWhiteSpace(s.SheetNumber) ? "missing_sheet_number" : string.IsNullOrWhiteSpace(s.Name) ? "missing_sheet_name" : ""
                }).Where(x => !string.IsNullOrWhiteSpace(x.issue)).Take(limit).Cast<object>().ToList();

            List<object> viewIssues = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted)
                .Select(v => new
                {
                    id = v.Id.IntegerValue,
                    kind = "view",
                    name = v.Name,
                    issue = string.IsNullOrWhiteSpace(v.Name) ? "missing_view_name" : PrefixMismatch(v.Name) ? "view_prefix_mismatch" : ""
                }).Where(x => !string.IsNullOrWhiteSpace(x.issue)).Take(limit).Cast<object>().ToList();

            List<object> scheduleIssues = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate)
                .Select(s => new
                {
                    id = s.Id.IntegerValue,
                    kind = "schedule",
                    name = s.Name,
                    issue = string.IsNullOrWhiteSpace(s.Name) ? "missing_schedule_name" : PrefixMismatch(s.Name) ? "schedule_prefix_mismatch" : ""
                }).Where(x => !string.IsNullOrWhiteSpace(x.issue)).Take(limit).Cast<object>().ToList();

            return new
            {
                required_prefix = requiredPrefix,
                sheet_issue_count = sheetIssues.Count,
                view_issue_count = viewIssues.Count,
                schedule_issue_count = scheduleIssues.Count,
                sheet_issues = sheetIssues,
                view_issues = viewIssues,
                schedule_issues = scheduleIssues
            };
        }

        /// <summary>
        /// Adds up the numbers shown in one column of a schedule's body. The schedule is found by
        /// exact name, or else by the first name containing the text. The column is found by field
        /// name or heading among the visible fields, and the total is then formatted with the
        /// document's units.
        /// </summary>
        public static object GetScheduleColumnSum(Document doc, string scheduleName, string columnKey)
        {
            EnsureDoc(doc);
            if (string.IsNullOrWhiteSpace(scheduleName))
            {
                return new { error = "Query parameter 'schedule' is required (schedule name)." };
            }

            if (string.IsNullOrWhiteSpace(columnKey))
            {
                return new { error = "Query parameter 'column' is required (field / column heading)." };
            }

            string nameTrim = scheduleName.Trim();
            string keyTrim = columnKey.Trim();

            List<ViewSchedule> schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate).ToList();

            // An exact match wins over a substring match, so Doors picks a schedule named Doors
            // before one named Doors - Level 1. Among several substring matches, the first in
            // collector order is used.
            ViewSchedule schedule = schedules.FirstOrDefault(s => string.Equals(s.Name, nameTrim, StringComparison.OrdinalIgnoreCase))
                ?? schedules.FirstOrDefault(s => s.Name.IndexOf(nameTrim, StringComparison.OrdinalIgnoreCase) >= 0);

            if (schedule == null)
            {
                return new { error = "No schedule found matching '" + nameTrim + "'." };
            }

            // Fields are walked in display order. Hidden fields are skipped without advancing
            // scan, so visibleOrdinal counts only the visible columns before the match.
            ScheduleDefinition def = schedule.Definition;
            int visibleOrdinal = -1;
            int scan = 0;
            string resolvedHeading = null;
            ScheduleField resolvedField = null;

            foreach (ScheduleFieldId fid in def.GetFieldOrder())
            {
                ScheduleField sf = def.GetField(fid);
                if (sf.IsHidden)
                {
                    continue;
                }

                if (ScheduleFieldMatchesColumn(sf, keyTrim))
                {
                    visibleOrdinal = scan;
                    resolvedHeading = sf.GetName();
                    resolvedField = sf;
                    break;
                }
                scan++;
            }

            if (visibleOrdinal < 0)
            {
                return new { error = "Column '" + keyTrim + "' not found (visible fields) in schedule '" + schedule.Name + "'." };
            }

            object columnMeta = resolvedField == null ? null : DescribeScheduleColumn(doc, resolvedField);

            // Only the Body section is read, so header section text never enters the sum.
            TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
            if (body == null)
            {
                return new { error = "Schedule has no readable body section for that column." };
            }

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;
            int firstCol = body.FirstColumnNumber;
            int lastCol = body.LastColumnNumber;

            // A body section whose last row or column comes before its first is empty, and it
            // returns an error rather than a zero sum.
            if (lastRow < firstRow || lastCol < firstCol)
            {
                return new { error = "Schedule body section has no rows or columns." };
            }

            // Maps the visible ordinal to a body column by offsetting from the section's first
            // column, taking body columns to follow the visible field order. For example, fields
            // Mark, Comments (hidden) and Area with key area give ordinal 1, and with first column
            // 0 this reads column 1.
            int tableCol = firstCol + visibleOrdinal;
            if (tableCol > lastCol)
            {
                return new { error = "Resolved column index is outside the body table range." };
            }

            double sum = 0d;
            int parsed = 0;
            int nonNumericOrEmpty = 0;
            List<string> sampleCellTexts = new List<string>();

            // Blank cells are skipped without being counted, and cells whose text cannot be read
            // count as non-numeric. Every other cell is trimmed, sampled and parsed. For example,
            // cells 12.5, empty, 7.5 and n/a give sum 20, numeric_row_count 2 and one skipped
            // cell.
            for (int r = firstRow; r <= lastRow; r++)
            {
                string raw;
                try
                {
                    raw = body.GetCellText(r, tableCol);
                }
                catch
                {
                    nonNumericOrEmpty++;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                string rawTrim = raw.Trim();
                // Up to 12 distinct trimmed texts, compared ordinally, are kept so a caller can
                // see what the column actually held.
                if (sampleCellTexts.Count < 12 && !sampleCellTexts.Contains(rawTrim, StringComparer.Ordinal))
                {
                    sampleCellTexts.Add(rawTrim);
                }

                if (TryParseScheduleNumber(rawTrim, out double val))
                {
                    sum += val;
                    parsed++;
                }
                else
                {
                    nonNumericOrEmpty++;
                }
            }

            // sum_formatted runs the raw total through FormatScheduleNumericSum for unit-aware
            // text, with invariant G formatting as the plain alternative.
            string sumFormatted = resolvedField == null
                ? sum.ToString("G", CultureInfo.InvariantCulture)
                : FormatScheduleNumericSum(doc, resolvedField, sum);

            return new
            {
                schedule_name = schedule.Name,
                schedule_id = schedule.Id.IntegerValue,
                column_key = keyTrim,
                matched_field_name = resolvedHeading,
                column_descriptor = columnMeta,
                sample_cell_texts = sampleCellTexts,
                resolved_column_index = tableCol,
                sum,
                sum_formatted = sumFormatted,
                numeric_row_count = parsed,
                skipped_non_numeric_or_blank = nonNumericOrEmpty,
                body_row_count = lastRow - firstRow + 1
            };
        }

        /// <summary>
        /// Finds the data type of the parameter behind a schedule field. Only a ParameterId that
        /// resolves to a ParameterElement, such as a project or shared parameter, yields a real
        /// spec. Anything else, including any exception, gives SpecTypeId.Number.
        /// </summary>
        private static ForgeTypeId ResolveSpecTypeForScheduleField(Document doc, ScheduleField field)
        {
            try
            {
                ElementId parameterId = field.ParameterId;
                if (parameterId == null || parameterId == ElementId.InvalidElementId)
                {
                    return SpecTypeId.Number;
                }

                ParameterElement pe = doc.GetElement(parameterId) as ParameterElement;
                if (pe == null)
                {
                    return SpecTypeId.Number;
                }

                InternalDefinition definition = pe.GetDefinition();
                if (definition != null)
                {
                    return NormalizeSpecTypeId(definition.GetDataType());
                }
            }
            catch
            {
                // fall through
            }

            return SpecTypeId.Number;
        }

        /// <summary>
        /// Treats a null or empty ForgeTypeId as plain Number, so formatting always has a usable
        /// spec.
        /// </summary>
        private static ForgeTypeId NormalizeSpecTypeId(ForgeTypeId dataType)
        {
            if (dataType == null || string.IsNullOrEmpty(dataType.TypeId))
            {
                return SpecTypeId.Number;
            }

            return dataType;
        }

        /// <summary>
        /// Formats the total with the document's units for the field's spec, retries as plain
        /// Number, and finally falls back to invariant G text, so it never throws. The last Format
        /// argument, false, asks for display formatting rather than editing formatting.
        /// </summary>
        private static string FormatScheduleNumericSum(Document doc, ScheduleField field, double sum)
        {
            Units units = doc.GetUnits();
            ForgeTypeId specTypeId = ResolveSpecTypeForScheduleField(doc, field);

            try
            {
                // Format with this document's display units.
                return UnitFormatUtils.Format(units, specTypeId, sum, false);
            }
            catch
            {
                try
                {
                    return UnitFormatUtils.Format(units, SpecTypeId.Number, sum, false);
                }
                catch
                {
                    return sum.ToString("G", CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Builds a diagnostic description of a schedule field: its type, name, heading, whether it
        /// can total, the backing parameter's element name when one resolves, and its format
        /// options. Each lookup has its own try, so a failure in one part still leaves the others
        /// filled.
        /// </summary>
        private static object DescribeScheduleColumn(Document doc, ScheduleField field)
        {
            string elementParameterName = "";
            try
            {
                ElementId pid = field.ParameterId;
                if (pid != null && pid != ElementId.InvalidElementId)
                {
                    ParameterElement pe = doc.GetElement(pid) as ParameterElement;
                    if (pe != null)
                    {
                        elementParameterName = pe.Name;
                    }
                }
            }
            catch
            {
            }

            object formatOptions = null;
            try
            {
                FormatOptions fo = field.GetFormatOptions();
                // When the field uses the document's default formatting, only use_default is
                // reported. Otherwise accuracy, rounding, zero suppression and the unit with its
                // label are read from the field's own options.
                if (fo.UseDefault)
                {
                    formatOptions = new { use_default = true };
                }
                else
                {
                    string unitTypeId = "";
                    string unitSymbol = "";
                    try
                    {
                        ForgeTypeId ut = fo.GetUnitTypeId();
                        if (ut != null && !string.IsNullOrEmpty(ut.TypeId))
                        {
                            unitTypeId = ut.TypeId;
                            unitSymbol = LabelUtils.GetLabelForUnit(ut) ?? "";
                        }
                    }
                    catch
                    {
                    }

                    formatOptions = new
                    {
                        use_default = false,
                        accuracy = fo.Accuracy,
                        rounding_method = fo.RoundingMethod.ToString(),
                        suppress_trailing_zeros = fo.SuppressTrailingZeros,
                        suppress_leading_zeros = fo.SuppressLeadingZeros,
                        unit_type_id = unitTypeId,
                        unit_label = unitSymbol
                    };
                }
            }
            catch (Exception ex)
            {
                // A failure while reading format options is reported inside format_options instead
                // of aborting the whole description.
                formatOptions = new { error = ex.Message };
            }

            return new
            {
                field_type = field.FieldType.ToString(),
                name = field.GetName(),
                column_heading = field.ColumnHeading,
                can_total = field.CanTotal(),
                parameter_id = field.ParameterId?.IntegerValue,
                parameter_definition_name = elementParameterName,
                format_options = formatOptions
            };
        }

        /// <summary>
        /// Matches a column key against the field's name or its column heading, both ignoring case,
        /// so area finds a field named Area even when its heading is Floor Area.
        /// </summary>
        private static bool ScheduleFieldMatchesColumn(ScheduleField field, string keyTrim)
        {
            if (string.Equals(field.GetName(), keyTrim, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(field.ColumnHeading, keyTrim, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries three cultures in turn, invariant, the thread's current culture, then German, and
        /// returns on the first success. NumberStyles.Any allows signs, thousands separators,
        /// currency symbols and exponents, but trailing unit text such as m² makes every attempt
        /// fail. A comma that is not followed by a group of three digits, as in 12,5, is a decimal
        /// comma, so then only a culture that reads the comma as its decimal separator is tried.
        /// </summary>
        private static bool TryParseScheduleNumber(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            string s = raw.Trim();
            bool decimalComma = ScheduleExcelExport.HasDecimalComma(s);
            if (!decimalComma && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            if ((!decimalComma || CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                && double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            // 1.234,5 fails invariant parsing and, where the current culture also rejects it,
            // parses under German rules as 1234.5. The lookup sits in a try because GetCultureInfo
            // throws CultureNotFoundException when the culture is unavailable.
            try
            {
                CultureInfo german = CultureInfo.GetCultureInfo("de-DE");
                if (double.TryParse(s, NumberStyles.Any, german, out value))
                {
                    return true;
                }
            }
            catch (CultureNotFoundException)
            {
                // ignore
            }

            return false;
        }

        /// <summary>
        /// Every public query starts here. A null document is the one case that throws instead of
        /// returning an error object, so callers must handle InvalidOperationException.
        /// </summary>
        private static void EnsureDoc(Document doc)
        {
            if (doc == null)
            {
                throw new InvalidOperationException("No Revit project is open. Open an .rvt file first.");
            }
        }

        /// <summary>
        /// Returns the name of the element's type, or an empty string when the element has no type
        /// or the type cannot be fetched. The search and selection filters rely on this never being
        /// null.
        /// </summary>
        private static string GetTypeName(Document doc, Element elem)
        {
            ElementId typeId = elem.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                return "";
            }
            return doc.GetElement(typeId)?.Name ?? "";
        }

        /// <summary>
        /// Tries the schedule level, reference level and level parameters in that order and uses
        /// the first one the element has. Its element id is then resolved to the level's name.
        /// Missing parameters, unresolved ids and exceptions all give an empty string.
        /// </summary>
        private static string GetLevelName(Document doc, Element elem)
        {
            try
            {
                Parameter p = elem.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM)
                    ?? elem.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)
                    ?? elem.get_Parameter(BuiltInParameter.LEVEL_PARAM);
                if (p == null)
                {
                    return "";
                }
                return doc.GetElement(p.AsElementId())?.Name ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Point locations are given as x, y and z in millimetres, and curve locations by their
        /// length in millimetres. Each is the feet value times 304.8, rounded to 0.1, so a 10 ft
        /// wall reports 3048.0. Any other location, or none, gives null.
        /// </summary>
        private static object GetLocation(Element elem)
        {
            try
            {
                LocationPoint lp = elem.Location as LocationPoint;
                if (lp != null)
                {
                    return new { kind = "point", x_mm = Math.Round(lp.Point.X * 304.8, 1), y_mm = Math.Round(lp.Point.Y * 304.8, 1), z_mm = Math.Round(lp.Point.Z * 304.8, 1) };
                }
                LocationCurve lc = elem.Location as LocationCurve;
                if (lc != null)
                {
                    return new { kind = "curve", length_mm = Math.Round(lc.Curve.Length * 304.8, 1) };
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns raw, unit-free text for a parameter based on its storage type. Doubles are
        /// internal-unit values rounded to six decimals and printed with invariant culture, so
        /// 3.28083989501 becomes 3.28084. Element ids are printed as integers.
        /// </summary>
        private static string GetParamValue(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString() ?? "";
                case StorageType.Integer:
                    return p.AsInteger().ToString();
                case StorageType.Double:
                    return Math.Round(p.AsDouble(), 6).ToString("G", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return p.AsElementId()?.IntegerValue.ToString() ?? "-1";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reads the group by reflection: the ParameterGroup property if the runtime Definition
        /// type has one, otherwise its parameterless GetGroupTypeId method, so neither member is
        /// bound at compile time. The found value's ToString text is returned; when neither member
        /// yields a value, the result is empty.
        /// </summary>
        private static string GetParameterGroupName(Definition definition)
        {
            if (definition == null)
            {
                return "";
            }

            var prop = definition.GetType().GetProperty("ParameterGroup");
            object value = prop?.GetValue(definition);
            if (value != null)
            {
                return value.ToString() ?? "";
            }

            var method = definition.GetType().GetMethod("GetGroupTypeId", Type.EmptyTypes);
            object groupValue = method?.Invoke(definition, null);
            if (groupValue != null)
            {
                return groupValue.ToString() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Exports up to limit body rows of one schedule as dictionaries keyed by column heading.
        /// Columns come from GetVisibleScheduleColumns and can be narrowed to requestedColumns,
        /// matched by field name or heading ignoring case. requestedColumns must not be null.
        /// </summary>
        public static object ExportScheduleToJson(Document doc, string scheduleName, int limit, IReadOnlyList<string> requestedColumns)
        {
            EnsureDoc(doc);
            if (string.IsNullOrWhiteSpace(scheduleName))
            {
                return new { error = "Query parameter 'schedule' is required (schedule name)." };
            }

            limit = Math.Min(Math.Max(limit, 1), 1000);
            // FindSchedule uses the same exact-then-substring lookup as GetScheduleColumnSum.
            ViewSchedule schedule = FindSchedule(doc, scheduleName);
            if (schedule == null)
            {
                return new { error = "No schedule found matching '" + scheduleName.Trim() + "'." };
            }

            TableSectionData body = schedule.GetTableData()?.GetSectionData(SectionType.Body);
            if (body == null)
            {
                return new { error = "Schedule has no readable body section." };
            }

            List<ScheduleColumnInfo> columns = GetVisibleScheduleColumns(doc, schedule);
            if (requestedColumns.Count > 0)
            {
                HashSet<string> wanted = new HashSet<string>(requestedColumns, StringComparer.OrdinalIgnoreCase);
                columns = columns.Where(c => wanted.Contains(c.name) || wanted.Contains(c.heading)).ToList();
            }

            if (columns.Count == 0)
            {
                return new { error = "No matching visible columns were found." };
            }

            int firstRow = body.FirstRowNumber;
            int lastRow = body.LastRowNumber;

            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            // Rows are read from the body's first row until the last row is reached or limit rows
            // have been collected, whichever comes first.
            for (int r = firstRow; r <= lastRow && rows.Count < limit; r++)
            {
                // Row keys ignore case, so two columns whose headings differ only in case share
                // one key, and the later column's text overwrites the earlier one. Unreadable
                // cells become empty strings.
                Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ScheduleColumnInfo col in columns)
                {
                    try
                    {
                        row[col.heading] = body.GetCellText(r, col.table_column_index) ?? "";
                    }
                    catch
                    {
                        row[col.heading] = "";
                    }
                }
                rows.Add(row);
            }

            // total_body_row_count is clamped at 0 for a body whose last row comes before its
            // first.
            return new
            {
                schedule_name = schedule.Name,
                schedule_id = schedule.Id.IntegerValue,
                limit,
                returned_row_count = rows.Count,
                total_body_row_count = Math.Max(0, lastRow - firstRow + 1),
                columns = columns.Select(c => new { name = c.name, heading = c.heading, table_column_index = c.table_column_index }).ToList(),
                rows
            };
        }

        /// <summary>
        /// Only adds the document check before handing the Excel export to ScheduleExcelExport.Run.
        /// </summary>
        public static object ExportSchedulesToExcel(Document doc, string outputPath, IReadOnlyList<string> scheduleNames, bool includeCoverSheet, Dictionary<string, string> projectInfo)
        {
            EnsureDoc(doc);
            return ScheduleExcelExport.Run(doc, outputPath, scheduleNames, includeCoverSheet, projectInfo);
        }

        /// <summary>
        /// Only adds the document check before handing the CSV export to ScheduleCsvExport.Run.
        /// </summary>
        public static object ExportScheduleToCsv(Document doc, string outputPath, string scheduleName, bool includeCoverSheet, Dictionary<string, string> projectInfo)
        {
            EnsureDoc(doc);
            return ScheduleCsvExport.Run(doc, outputPath, scheduleName, includeCoverSheet, projectInfo);
        }

        /// <summary>
        /// Sets one parameter on one element from a string value. Validation runs in this order:
        /// id, name, element, read-only document, parameter lookup by trimmed name, then the
        /// parameter's own read-only flag. Each failure returns an error object before any
        /// transaction starts.
        /// </summary>
        public static object UpdateInstanceParameter(Document doc, int elementId, string parameterName, string value, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (elementId <= 0)
            {
                return new { error = "A positive element_id is required." };
            }

            if (string.IsNullOrWhiteSpace(parameterName))
            {
                return new { error = "parameter_name is required." };
            }

            Element elem = doc.GetElement(new ElementId(elementId));
            if (elem == null)
            {
                return new { error = "Element " + elementId + " was not found." };
            }

            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; parameter updates are not allowed." };
            }

            Parameter parameter = elem.LookupParameter(parameterName.Trim());
            if (parameter == null)
            {
                return new { error = "Parameter '" + parameterName + "' was not found on element " + elementId + "." };
            }

            if (parameter.IsReadOnly)
            {
                return new { error = "Parameter '" + parameterName + "' is read-only." };
            }

            // The current value is captured in raw form before any change, so both the preview and
            // the result can show it.
            string oldValue = GetParamValue(parameter);

            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    message = "No Revit transaction was committed. Set dry_run=false and confirm=true to apply this change.",
                    element_id = elementId,
                    parameter_name = parameter.Definition?.Name ?? parameterName,
                    current_value = oldValue,
                    proposed_value = value,
                    storage_type = parameter.StorageType.ToString()
                };
                WriteAudit(doc, "update_instance_parameter", true, confirm, "dry_run", preview);
                return preview;
            }

            // Parsing happens inside the transaction. A value that does not fit the storage type
            // rolls the transaction back and returns that message, and no audit line is written
            // for it.
            using (Transaction tx = new Transaction(doc, "Ixrorix update instance parameter"))
            {
                tx.Start();
                if (!TrySetParameterValue(parameter, value, out string error))
                {
                    tx.RollBack();
                    return new { error };
                }
                tx.Commit();
            }

            // new_value is read back after the commit, so it shows what Revit stored rather than
            // the input text; for a Double parameter, the input 2.50 comes back as 2.5.
            object result = new
            {
                ok = true,
                dry_run = false,
                element_id = elementId,
                parameter_name = parameter.Definition?.Name ?? parameterName,
                old_value = oldValue,
                new_value = GetParamValue(parameter),
                audit = new { timestamp_utc = DateTime.UtcNow, operation = "update_instance_parameter" }
            };
            WriteAudit(doc, "update_instance_parameter", false, confirm, "committed", result);
            return result;
        }

        /// <summary>
        /// Replaces the current selection with the ids that exist in the document, capped at
        /// MaxUiSelection. The selection is set even when nothing is valid, which clears it, and
        /// ShowElements runs only for a non-empty selection.
        /// </summary>
        public static object SelectElements(UIDocument uidoc, IReadOnlyList<int> elementIds, bool zoom)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            List<ElementId> existing = ResolveExistingElementIds(doc, elementIds, out List<int> missing, out List<int> invalid, out bool truncated);
            uidoc.Selection.SetElementIds(existing);
            if (zoom && existing.Count > 0)
            {
                uidoc.ShowElements(existing);
            }

            return SelectionResult(existing, missing, invalid, truncated, zoom, "ids");
        }

        /// <summary>
        /// Clears the selection without a document check and always reports zero selected.
        /// </summary>
        public static object ClearSelection(UIDocument uidoc)
        {
            uidoc.Selection.SetElementIds(Array.Empty<ElementId>());
            return new { ok = true, selected_count = 0 };
        }

        /// <summary>
        /// Selected ids that no longer resolve to elements still appear in selected_ids but are
        /// left out of elements.
        /// </summary>
        public static object GetCurrentSelection(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            var ids = uidoc.Selection.GetElementIds().ToList();
            return new
            {
                ok = true,
                selected_count = ids.Count,
                selected_ids = ids.Select(id => id.IntegerValue).ToList(),
                elements = ids.Select(id => doc.GetElement(id)).Where(e => e != null).Select(e => new
                {
                    id = e.Id.IntegerValue,
                    name = e.Name,
                    category = e.Category?.Name ?? "(none)",
                    type_name = GetTypeName(doc, e)
                }).ToList()
            };
        }

        /// <summary>
        /// Applies the same filter rules as SearchElements, without an offset, with ids capped at
        /// MaxUiSelection. It then selects them through the shared resolve and result helpers.
        /// </summary>
        public static object SelectBySearch(UIDocument uidoc, IReadOnlyDictionary<string, string> filters, bool zoom)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            var searched = FindElementIdsByFilters(doc, filters);
            List<ElementId> existing = ResolveExistingElementIds(doc, searched, out List<int> missing, out List<int> invalid, out bool truncated);
            uidoc.Selection.SetElementIds(existing);
            if (zoom && existing.Count > 0)
            {
                uidoc.ShowElements(existing);
            }
            // source tells the caller which path ran: zoom_to_search when zooming,
            // select_by_search otherwise.
            return SelectionResult(existing, missing, invalid, truncated, zoom, zoom ? "zoom_to_search" : "select_by_search");
        }

        /// <summary>
        /// Builds a category-only filter and clamps limit to 1..250 before passing it to
        /// SelectBySearch.
        /// </summary>
        public static object SelectByCategory(UIDocument uidoc, string category, int limit, bool zoom)
        {
            return SelectBySearch(uidoc, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["category"] = category ?? "",
                ["limit"] = Math.Min(Math.Max(limit, 1), MaxUiSelection).ToString(CultureInfo.InvariantCulture)
            }, zoom);
        }

        /// <summary>
        /// A positive id is tried first. If it does not resolve to a View, the trimmed name is
        /// matched exactly among non-template views, then by substring. A template found by id is
        /// rejected after lookup, and setting ActiveView opens the chosen view in the UI.
        /// </summary>
        public static object OpenView(UIDocument uidoc, int viewId, string viewName)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            View target = null;
            if (viewId > 0)
            {
                target = doc.GetElement(new ElementId(viewId)) as View;
            }
            if (target == null && !string.IsNullOrWhiteSpace(viewName))
            {
                string name = viewName.Trim();
                target = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && v.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (target == null)
            {
                return new { error = "No matching non-template view was found." };
            }
            if (target.IsTemplate)
            {
                return new { error = "View templates cannot be opened as the active view." };
            }
            uidoc.ActiveView = target;
            return new { ok = true, view_id = target.Id.IntegerValue, name = target.Name, view_type = target.ViewType.ToString() };
        }

        /// <summary>
        /// Chooses which warnings to use. An index within range picks that single warning from
        /// GetWarnings; otherwise non-blank description text keeps the warnings containing it;
        /// otherwise all warnings are used. Their failing element ids are flattened, invalid ids
        /// dropped, duplicates removed, and the list is cut to limit before selecting and zooming.
        /// </summary>
        public static object ZoomToWarning(UIDocument uidoc, int warningIndex, string descriptionContains, int limit)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            limit = Math.Min(Math.Max(limit, 1), MaxUiSelection);
            List<FailureMessage> warnings = doc.GetWarnings().ToList();
            IEnumerable<FailureMessage> selected = warnings;
            if (warningIndex >= 0 && warningIndex < warnings.Count)
            {
                selected = new[] { warnings[warningIndex] };
            }
            else if (!string.IsNullOrWhiteSpace(descriptionContains))
            {
                selected = warnings.Where(w => (w.GetDescriptionText() ?? "").IndexOf(descriptionContains, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // GetFailingElements is wrapped per warning, so a warning that throws contributes no
            // ids instead of aborting the whole call.
            List<int> ids = selected
                .SelectMany(w => { try { return w.GetFailingElements(); } catch { return Array.Empty<ElementId>(); } })
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Select(id => id.IntegerValue)
                .Distinct()
                .Take(limit)
                .ToList();
            return SelectElements(uidoc, ids, true);
        }

        /// <summary>
        /// Finds a sheet by id or number and selects the views placed on it. The nested selection
        /// result carries the missing and truncated details.
        /// </summary>
        public static object SelectSheetViews(UIDocument uidoc, int sheetId, string sheetNumber, bool zoom)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            ViewSheet sheet = FindSheet(doc, sheetId, sheetNumber);
            if (sheet == null)
            {
                return new { error = "No matching sheet was found." };
            }
            List<int> ids = sheet.GetAllPlacedViews().Select(id => id.IntegerValue).ToList();
            object selection = SelectElements(uidoc, ids, zoom);
            return new { ok = true, sheet_id = sheet.Id.IntegerValue, sheet_number = sheet.SheetNumber, sheet_name = sheet.Name, result = selection };
        }

        /// <summary>
        /// Filters placed rooms by exact number, name substring and exact level name, each optional
        /// and ignoring case. With no filters, the first rooms in collector order are selected, up
        /// to limit.
        /// </summary>
        public static object ZoomToRoom(UIDocument uidoc, string number, string name, string level, int limit)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            limit = Math.Min(Math.Max(limit, 1), MaxUiSelection);
            IEnumerable<Room> rooms = new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Room>().Where(r => r.Area > 0);
            if (!string.IsNullOrWhiteSpace(number))
            {
                rooms = rooms.Where(r => string.Equals(r.Number, number.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                rooms = rooms.Where(r => r.Name.IndexOf(name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (!string.IsNullOrWhiteSpace(level))
            {
                rooms = rooms.Where(r => string.Equals(r.Level?.Name ?? "", level.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            List<int> ids = rooms.Take(limit).Select(r => r.Id.IntegerValue).ToList();
            return SelectElements(uidoc, ids, true);
        }

        /// <summary>
        /// Groups the resolved selection by category, by level name, and by family plus type name,
        /// each largest first. Blank keys are shown as (none), and elements that are not family
        /// instances share an empty family key.
        /// </summary>
        public static object GetSelectionSummary(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            List<Element> elements = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
            return new
            {
                ok = true,
                selected_count = elements.Count,
                by_category = elements.GroupBy(e => e.Category?.Name ?? "(none)")
                    .OrderByDescending(g => g.Count())
                    .Select(g => new { category = g.Key, count = g.Count() }).ToList(),
                by_level = elements.GroupBy(e => GetLevelName(doc, e))
                    .OrderByDescending(g => g.Count())
                    .Select(g => new { level = string.IsNullOrWhiteSpace(g.Key) ? "(none)" : g.Key, count = g.Count() }).ToList(),
                by_family_type = elements.GroupBy(e => new { family = (e as FamilyInstance)?.Symbol?.FamilyName ?? "", type = GetTypeName(doc, e) })
                    .OrderByDescending(g => g.Count())
                    .Select(g => new { family = string.IsNullOrWhiteSpace(g.Key.family) ? "(none)" : g.Key.family, type = string.IsNullOrWhiteSpace(g.Key.type) ? "(none)" : g.Key.type, count = g.Count() }).ToList()
            };
        }

        /// <summary>
        /// Inspects at most 100 selected elements and collects, per parameter name ignoring case,
        /// the distinct values seen. The display string is preferred, and the raw value is used
        /// when there is none.
        /// </summary>
        public static object GetSelectionParameters(UIDocument uidoc, int limit)
        {
            Document doc = uidoc.Document;
            EnsureDoc(doc);
            limit = Math.Min(Math.Max(limit, 1), 100);
            List<Element> elements = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null).Take(limit).ToList();
            Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (Element elem in elements)
            {
                foreach (Parameter p in elem.Parameters)
                {
                    try
                    {
                        string name = p.Definition?.Name ?? "";
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }
                        if (!values.TryGetValue(name, out List<string> list))
                        {
                            list = new List<string>();
                            values[name] = list;
                        }
                        string value = p.AsValueString() ?? GetParamValue(p);
                        if (!list.Contains(value))
                        {
                            list.Add(value);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            // The output holds at most 200 parameter names in name order, each with up to 12
            // distinct values plus the full distinct count.
            return new
            {
                ok = true,
                inspected_count = elements.Count,
                common_parameters = values.Where(kv => kv.Value.Count <= elements.Count).OrderBy(kv => kv.Key).Take(200).Select(kv => new { name = kv.Key, distinct_values = kv.Value.Take(12).ToList(), distinct_value_count = kv.Value.Count }).ToList()
            };
        }

        /// <summary>
        /// One requested change for BatchUpdateParameters. Value is always text and is parsed
        /// according to the target parameter's storage type.
        /// </summary>
        public sealed class ParameterUpdateSpec
        {
            public int ElementId { get; set; }
            public string ParameterName { get; set; } = "";
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// Applies up to 50 parameter changes in one transaction. Every change is validated before
        /// the choice between preview and commit, so the preview shows which changes would be
        /// attempted.
        /// </summary>
        public static object BatchUpdateParameters(Document doc, IReadOnlyList<ParameterUpdateSpec> changes, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; parameter updates are not allowed." };
            }
            if (changes.Count == 0)
            {
                return new { error = "At least one parameter change is required." };
            }
            if (changes.Count > 50)
            {
                return new { error = "Batch update is limited to 50 changes per call." };
            }

            // Validation resolves and keeps each Parameter object, and the commit loop sets those
            // same objects rather than looking them up again.
            List<ParameterUpdateValidation> validations = changes.Select(c => ValidateParameterUpdate(doc, c)).ToList();
            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    requested_count = changes.Count,
                    valid_count = validations.Count(v => v.ok),
                    failure_count = validations.Count(v => !v.ok),
                    results = validations.Select(v => v.ToResult()).ToList()
                };
                WriteAudit(doc, "batch_update_parameters", true, confirm, "dry_run", preview);
                return preview;
            }

            List<object> updated = new List<object>();
            List<object> failed = new List<object>();
            using (Transaction tx = new Transaction(doc, "Ixrorix batch update parameters"))
            {
                tx.Start();
                foreach (ParameterUpdateValidation change in validations)
                {
                    // Invalid changes are reported and skipped while valid ones still run. The
                    // transaction commits whatever succeeded, so one bad entry does not undo the
                    // others.
                    if (!change.ok || change.parameter == null)
                    {
                        failed.Add(change.ToResult());
                        continue;
                    }

                    if (!TrySetParameterValue(change.parameter, change.value, out string error))
                    {
                        failed.Add(new { ok = false, element_id = change.element_id, parameter_name = change.parameter_name, error });
                        continue;
                    }

                    updated.Add(new
                    {
                        ok = true,
                        element_id = change.element_id,
                        parameter_name = change.parameter_name,
                        old_value = change.current_value,
                        new_value = GetParamValue(change.parameter)
                    });
                }
                tx.Commit();
            }

            object result = new
            {
                ok = true,
                dry_run = false,
                requested_count = changes.Count,
                changed_count = updated.Count,
                failure_count = failed.Count,
                successes = updated,
                failures = failed
            };
            // The audit status is committed when nothing failed and partial otherwise, even if
            // every change failed.
            WriteAudit(doc, "batch_update_parameters", false, confirm, failed.Count == 0 ? "committed" : "partial", result);
            return result;
        }

        /// <summary>
        /// Duplicates a view and renames the copy. The name must be unique among all views,
        /// including templates and sheets, and the option must parse and be allowed for this view
        /// before any preview or commit.
        /// </summary>
        public static object DuplicateView(Document doc, int viewId, string newName, string duplicateOption, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; view changes are not allowed." };
            }

            View view = doc.GetElement(new ElementId(viewId)) as View;
            if (view == null)
            {
                return new { error = "View " + viewId + " was not found." };
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                return new { error = "new_name is required." };
            }

            if (ViewNameExists(doc, newName.Trim()))
            {
                return new { error = "A view named '" + newName.Trim() + "' already exists." };
            }

            // A blank option means ViewDuplicateOption.Duplicate; other text is matched to the
            // enum ignoring case, so withdetailing gives WithDetailing.
            if (!TryParseDuplicateOption(duplicateOption, out ViewDuplicateOption option))
            {
                return new { error = "duplicate_option must be Duplicate, WithDetailing, or AsDependent." };
            }

            if (!view.CanViewBeDuplicated(option))
            {
                return new { error = "View '" + view.Name + "' cannot be duplicated with option '" + option + "'." };
            }

            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    view_id = viewId,
                    source_name = view.Name,
                    new_name = newName.Trim(),
                    duplicate_option = option.ToString()
                };
                WriteAudit(doc, "duplicate_view", true, confirm, "dry_run", preview);
                return preview;
            }

            ElementId createdId;
            using (Transaction tx = new Transaction(doc, "Ixrorix duplicate view"))
            {
                tx.Start();
                // Duplicate returns the new view's id. The copy is renamed in the same
                // transaction, so the duplicate and the rename commit together.
                createdId = view.Duplicate(option);
                View created = doc.GetElement(createdId) as View;
                if (created != null)
                {
                    created.Name = newName.Trim();
                }
                tx.Commit();
            }

            object result = new
            {
                ok = true,
                dry_run = false,
                source_view_id = viewId,
                new_view_id = createdId.IntegerValue,
                new_name = newName.Trim(),
                duplicate_option = option.ToString()
            };
            WriteAudit(doc, "duplicate_view", false, confirm, "committed", result);
            return result;
        }

        /// <summary>
        /// Renames a view after checking that the name is unique across every view; a case-only
        /// change to this view's own name skips the check. There is no catch here, so an exception
        /// from the Name setter reaches the caller.
        /// </summary>
        public static object RenameView(Document doc, int viewId, string newName, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; view changes are not allowed." };
            }

            View view = doc.GetElement(new ElementId(viewId)) as View;
            if (view == null)
            {
                return new { error = "View " + viewId + " was not found." };
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                return new { error = "new_name is required." };
            }

            newName = newName.Trim();
            if (!string.Equals(view.Name, newName, StringComparison.OrdinalIgnoreCase) && ViewNameExists(doc, newName))
            {
                return new { error = "A view named '" + newName + "' already exists." };
            }

            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    view_id = viewId,
                    current_name = view.Name,
                    new_name = newName
                };
                WriteAudit(doc, "rename_view", true, confirm, "dry_run", preview);
                return preview;
            }

            string oldName = view.Name;
            using (Transaction tx = new Transaction(doc, "Ixrorix rename view"))
            {
                tx.Start();
                view.Name = newName;
                tx.Commit();
            }

            object result = new { ok = true, dry_run = false, view_id = viewId, old_name = oldName, new_name = newName };
            WriteAudit(doc, "rename_view", false, confirm, "committed", result);
            return result;
        }

        /// <summary>
        /// Lists titleblock types, which are FamilySymbols in the titleblock category, by family
        /// name and then type name. is_active tells whether the symbol is already activated for
        /// placement.
        /// </summary>
        public static object GetTitleblocks(Document doc)
        {
            EnsureDoc(doc);
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .OrderBy(s => s.FamilyName).ThenBy(s => s.Name)
                .Select(s => new
                {
                    id = s.Id.IntegerValue,
                    family_name = s.FamilyName,
                    type_name = s.Name,
                    is_active = s.IsActive
                }).ToList();
        }

        /// <summary>
        /// Changes a sheet's number, name or both. A blank argument keeps the current value, so
        /// passing only a name leaves the number unchanged. Only the number is checked for clashes,
        /// and a case-only change to this sheet's own number skips that check.
        /// </summary>
        public static object RenameSheet(Document doc, int sheetId, string sheetNumber, string sheetName, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; sheet changes are not allowed." };
            }

            ViewSheet sheet = doc.GetElement(new ElementId(sheetId)) as ViewSheet;
            if (sheet == null)
            {
                return new { error = "Sheet " + sheetId + " was not found." };
            }

            sheetNumber = (sheetNumber ?? "").Trim();
            sheetName = (sheetName ?? "").Trim();
            string targetNumber = string.IsNullOrWhiteSpace(sheetNumber) ? sheet.SheetNumber : sheetNumber;
            string targetName = string.IsNullOrWhiteSpace(sheetName) ? sheet.Name : sheetName;
            if (string.IsNullOrWhiteSpace(targetNumber))
            {
                return new { error = "sheet_number cannot be empty." };
            }
            if (string.IsNullOrWhiteSpace(targetName))
            {
                return new { error = "sheet_name cannot be empty." };
            }

            if (!string.Equals(sheet.SheetNumber, targetNumber, StringComparison.OrdinalIgnoreCase) && SheetNumberExists(doc, targetNumber))
            {
                return new { error = "A sheet numbered '" + targetNumber + "' already exists." };
            }

            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    sheet_id = sheetId,
                    current_number = sheet.SheetNumber,
                    current_name = sheet.Name,
                    new_number = targetNumber,
                    new_name = targetName
                };
                WriteAudit(doc, "rename_sheet", true, confirm, "dry_run", preview);
                return preview;
            }

            string oldNumber = sheet.SheetNumber;
            string oldName = sheet.Name;
            // Number and name are set in one transaction, so an exception from either setter
            // leaves both uncommitted.
            using (Transaction tx = new Transaction(doc, "Ixrorix rename sheet"))
            {
                tx.Start();
                sheet.SheetNumber = targetNumber;
                sheet.Name = targetName;
                tx.Commit();
            }

            object result = new { ok = true, dry_run = false, sheet_id = sheetId, old_number = oldNumber, old_name = oldName, new_number = targetNumber, new_name = targetName };
            WriteAudit(doc, "rename_sheet", false, confirm, "committed", result);
            return result;
        }

        /// <summary>
        /// Creates a sheet from a titleblock type. The id must resolve to a FamilySymbol in the
        /// titleblock category, both number and name are required, and the number must be unused.
        /// </summary>
        public static object CreateSheetFromTitleblock(Document doc, int titleblockTypeId, string sheetNumber, string sheetName, bool dryRun, bool confirm)
        {
            EnsureDoc(doc);
            if (doc.IsReadOnly)
            {
                return new { error = "Document is read-only; sheet creation is not allowed." };
            }

            FamilySymbol titleblock = doc.GetElement(new ElementId(titleblockTypeId)) as FamilySymbol;
            if (titleblock == null || titleblock.Category?.Id.IntegerValue != (int)BuiltInCategory.OST_TitleBlocks)
            {
                return new { error = "Titleblock type " + titleblockTypeId + " was not found." };
            }

            sheetNumber = (sheetNumber ?? "").Trim();
            sheetName = (sheetName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(sheetNumber))
            {
                return new { error = "sheet_number is required." };
            }
            if (string.IsNullOrWhiteSpace(sheetName))
            {
                return new { error = "sheet_name is required." };
            }

            if (SheetNumberExists(doc, sheetNumber))
            {
                return new { error = "A sheet numbered '" + sheetNumber + "' already exists." };
            }

            if (dryRun || !confirm)
            {
                object preview = new
                {
                    ok = true,
                    dry_run = true,
                    requires_confirmation = !confirm,
                    titleblock_type_id = titleblockTypeId,
                    sheet_number = sheetNumber,
                    sheet_name = sheetName
                };
                WriteAudit(doc, "create_sheet", true, confirm, "dry_run", preview);
                return preview;
            }

            ViewSheet created;
            using (Transaction tx = new Transaction(doc, "Ixrorix create sheet"))
            {
                tx.Start();
                // An inactive symbol is activated inside the same transaction before
                // ViewSheet.Create uses it.
                if (!titleblock.IsActive)
                {
                    titleblock.Activate();
                }
                created = ViewSheet.Create(doc, titleblock.Id);
                created.SheetNumber = sheetNumber;
                created.Name = sheetName;
                tx.Commit();
            }

            object result = new { ok = true, dry_run = false, sheet_id = created.Id.IntegerValue, sheet_number = created.SheetNumber, sheet_name = created.Name, titleblock_type_id = titleblockTypeId };
            WriteAudit(doc, "create_sheet", false, confirm, "committed", result);
            return result;
        }

        /// <summary>
        /// Sorts raw ids into existing ElementIds, non-positive ids and ids not found in the
        /// document, keeping first-seen order and dropping duplicates. truncated is set when more
        /// raw ids arrive than MaxUiSelection, duplicates included, or when the cap stops the loop.
        /// For example, 5, 5, -1, 999, 42, where 999 does not exist, selects 5 and 42, reports -1
        /// as invalid and 999 as missing.
        /// </summary>
        private static List<ElementId> ResolveExistingElementIds(Document doc, IReadOnlyList<int> rawIds, out List<int> missing, out List<int> invalid, out bool truncated)
        {
            missing = new List<int>();
            invalid = new List<int>();
            List<ElementId> result = new List<ElementId>();
            truncated = rawIds.Count > MaxUiSelection;
            foreach (int raw in rawIds.Distinct())
            {
                if (result.Count >= MaxUiSelection)
                {
                    truncated = true;
                    break;
                }
                if (raw <= 0)
                {
                    invalid.Add(raw);
                    continue;
                }
                ElementId id = new ElementId(raw);
                if (doc.GetElement(id) == null)
                {
                    missing.Add(raw);
                }
                else
                {
                    result.Add(id);
                }
            }
            return result;
        }

        /// <summary>
        /// Shared response for every selection call. zoomed is true only when zooming was requested
        /// and something was selected, which is exactly when ShowElements ran.
        /// </summary>
        private static object SelectionResult(IReadOnlyList<ElementId> ids, IReadOnlyList<int> missing, IReadOnlyList<int> invalid, bool truncated, bool zoom, string source)
        {
            return new
            {
                ok = true,
                source,
                selected_count = ids.Count,
                selected_ids = ids.Select(id => id.IntegerValue).ToList(),
                missing_ids = missing,
                invalid_ids = invalid,
                truncated,
                max_selection = MaxUiSelection,
                zoomed = zoom && ids.Count > 0,
                message = ids.Count == 0 ? "No valid elements were found to select." : ""
            };
        }

        /// <summary>
        /// Uses the same filter keys and matching rules as SearchElements, except that offset is
        /// ignored, limit is clamped to 1..250, and parameter values fall back to GetParamValue
        /// text when neither a display nor a string value exists.
        /// </summary>
        private static IReadOnlyList<int> FindElementIdsByFilters(Document doc, IReadOnlyDictionary<string, string> filters)
        {
            string category = filters.TryGetValue("category", out string cat) ? cat : "";
            string paramName = filters.TryGetValue("parameter_name", out string pName) ? pName : "";
            string paramValue = filters.TryGetValue("parameter_value", out string pVal) ? pVal : "";
            string levelName = filters.TryGetValue("level", out string lvl) ? lvl : "";
            string nameContains = filters.TryGetValue("name_contains", out string nc) ? nc : "";
            string familyContains = filters.TryGetValue("family_contains", out string fc) ? fc : "";
            string typeContains = filters.TryGetValue("type_contains", out string tc) ? tc : "";
            int limit = filters.TryGetValue("limit", out string lim) && int.TryParse(lim, out var limVal) ? limVal : 50;
            limit = Math.Min(Math.Max(limit, 1), MaxUiSelection);

            IEnumerable<Element> elements = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            if (!string.IsNullOrWhiteSpace(category))
            {
                elements = elements.Where(e => e.Category != null && string.Equals(e.Category.Name, category, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(levelName))
            {
                elements = elements.Where(e => string.Equals(GetLevelName(doc, e), levelName, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(nameContains))
            {
                elements = elements.Where(e => (e.Name ?? "").IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (!string.IsNullOrWhiteSpace(familyContains))
            {
                elements = elements.Where(e => ((e as FamilyInstance)?.Symbol?.FamilyName ?? "").IndexOf(familyContains, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (!string.IsNullOrWhiteSpace(typeContains))
            {
                elements = elements.Where(e => GetTypeName(doc, e).IndexOf(typeContains, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (!string.IsNullOrWhiteSpace(paramName))
            {
                elements = elements.Where(e =>
                {
                    Parameter p = e.LookupParameter(paramName);
                    if (p == null)
                    {
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(paramValue))
                    {
                        return true;
                    }
                    string val = p.AsValueString() ?? p.AsString() ?? GetParamValue(p);
                    return val.IndexOf(paramValue, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }
            // Take stops the lazy query after limit matches, so the model is not scanned further
            // once enough ids are found.
            return elements.Take(limit).Select(e => e.Id.IntegerValue).ToList();
        }

        /// <summary>
        /// An id lookup wins when the id is positive and resolves to a sheet; otherwise the trimmed
        /// number is matched exactly, ignoring case. A blank number with no usable id returns null.
        /// </summary>
        private static ViewSheet FindSheet(Document doc, int sheetId, string sheetNumber)
        {
            if (sheetId > 0)
            {
                ViewSheet byId = doc.GetElement(new ElementId(sheetId)) as ViewSheet;
                if (byId != null)
                {
                    return byId;
                }
            }
            if (string.IsNullOrWhiteSpace(sheetNumber))
            {
                return null;
            }
            string number = sheetNumber.Trim();
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(s => string.Equals(s.SheetNumber, number, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks one change without modifying anything and records the first problem found in
        /// error. Only a fully valid change gets ok set, along with the Parameter, its current raw
        /// value and its storage type.
        /// </summary>
        private static ParameterUpdateValidation ValidateParameterUpdate(Document doc, ParameterUpdateSpec change)
        {
            string paramTrim = (change.ParameterName ?? "").Trim();
            // A null Value is stored as an empty string, so later parsing and reporting never see
            // null.
            ParameterUpdateValidation v = new ParameterUpdateValidation { element_id = change.ElementId, parameter_name = paramTrim, value = change.Value ?? "" };
            if (change.ElementId <= 0)
            {
                v.error = "A positive element_id is required.";
                return v;
            }
            if (string.IsNullOrWhiteSpace(paramTrim))
            {
                v.error = "parameter_name is required.";
                return v;
            }

            Element elem = doc.GetElement(new ElementId(change.ElementId));
            if (elem == null)
            {
                v.error = "Element " + change.ElementId + " was not found.";
                return v;
            }
            Parameter parameter = elem.LookupParameter(paramTrim);
            if (parameter == null)
            {
                v.error = "Parameter '" + paramTrim + "' was not found on element " + change.ElementId + ".";
                return v;
            }
            if (parameter.IsReadOnly)
            {
                v.error = "Parameter '" + paramTrim + "' is read-only.";
                return v;
            }

            if (!CanParseParameterValue(parameter, v.value, out string msg))
            {
                v.error = msg;
                return v;
            }

            v.ok = true;
            v.parameter = parameter;
            v.current_value = GetParamValue(parameter);
            v.storage_type = parameter.StorageType.ToString();
            return v;
        }

        /// <summary>
        /// Follows the same parsing rules as TrySetParameterValue, so a change that passes
        /// validation can still fail later only if Set throws. Doubles are in internal units: 1.5
        /// on a length parameter means 1.5 feet, which is 457.2 mm.
        /// </summary>
        private static bool CanParseParameterValue(Parameter parameter, string value, out string error)
        {
            error = "";
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return true;
                case StorageType.Integer:
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    {
                        return true;
                    }
                    error = "Value '" + value + "' is not a valid integer.";
                    return false;
                case StorageType.Double:
                    if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                    {
                        return true;
                    }
                    error = "Value '" + value + "' is not a valid number in Revit internal units.";
                    return false;
                case StorageType.ElementId:
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    {
                        return true;
                    }
                    error = "Value '" + value + "' is not a valid element id.";
                    return false;
                default:
                    error = "Storage type '" + parameter.StorageType + "' is not supported.";
                    return false;
            }
        }

        /// <summary>
        /// Returns true with Duplicate for blank input; otherwise the result of Enum.TryParse
        /// decides.
        /// </summary>
        private static bool TryParseDuplicateOption(string raw, out ViewDuplicateOption option)
        {
            option = ViewDuplicateOption.Duplicate;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }
            return Enum.TryParse(raw.Trim(), true, out option);
        }

        /// <summary>
        /// Compares against every View element, including templates, schedules and sheets, ignoring
        /// case.
        /// </summary>
        private static bool ViewNameExists(Document doc, string viewName)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Any(v => string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any sheet with the same number, ignoring case, counts as a clash.
        /// CreateSheetFromTitleblock always checks, while RenameSheet skips the check when a sheet
        /// keeps its own number.
        /// </summary>
        private static bool SheetNumberExists(Document doc, string sheetNumber)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Any(s => string.Equals(s.SheetNumber, sheetNumber, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appends one tab-separated line per write operation to write-audit.log in a logs folder
        /// under the user's local application data. Each line holds the UTC timestamp in round-trip
        /// format, operation, document title and path, the dry-run and confirm flags, the status,
        /// and the result object's type name. The result's contents are not written.
        /// </summary>
        private static void WriteAudit(Document doc, string operation, bool dryRun, bool confirm, string status, object result)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixrorix", "logs");
                Directory.CreateDirectory(root);
                string path = Path.Combine(root, "write-audit.log");
                string line = string.Join("\t", new[]
                {
                    DateTime.UtcNow.ToString("O"),
                    operation,
                    doc.Title ?? "",
                    doc.PathName ?? "",
                    dryRun.ToString(),
                    confirm.ToString(),
                    status,
                    result.GetType().Name
                });
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // Audit logging is best-effort and must not block a successful Revit operation.
            }
        }

        /// <summary>
        /// Counts non-type elements per category name, skipping elements without a category, and
        /// returns them largest first. Categories with the same name are merged into one count.
        /// </summary>
        private static List<object> GetCategoryCounts(Document doc)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e.Category == null) continue;
                string name = e.Category.Name;
                counts[name] = counts.TryGetValue(name, out int c) ? c + 1 : 1;
            }

            return counts.OrderByDescending(kv => kv.Value)
                .Select(kv => (object)new { name = kv.Key, count = kv.Value }).ToList();
        }

        /// <summary>
        /// A link counts as loaded when it exposes a linked document, and any exception counts as
        /// not loaded.
        /// </summary>
        private static bool SafeLinkLoaded(RevitLinkInstance inst)
        {
            try
            {
                return inst.GetLinkDocument() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One row per sheet, ordered by sheet number as text, so A10 sorts before A2. drawn_by and
        /// approved_by are empty when the parameter is missing or empty.
        /// </summary>
        private static List<object> GetSheetRows(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber)
                .Select(s => (object)new
                {
                    id = s.Id.IntegerValue,
                    number = s.SheetNumber,
                    name = s.Name,
                    drawn_by = s.get_Parameter(BuiltInParameter.SHEET_DRAWN_BY)?.AsString() ?? "",
                    approved_by = s.get_Parameter(BuiltInParameter.SHEET_APPROVED_BY)?.AsString() ?? "",
                    view_count = s.GetAllPlacedViews().Count
                }).ToList();
        }

        /// <summary>
        /// Printable, non-template views ordered by view type name, then by view name.
        /// </summary>
        private static List<object> GetViewRows(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted)
                .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name)
                .Select(v => (object)new
                {
                    id = v.Id.IntegerValue,
                    name = v.Name,
                    view_type = v.ViewType.ToString(),
                    scale = v.Scale
                }).ToList();
        }

        /// <summary>
        /// Non-template schedules ordered by name, with a flag for titleblock revision schedules.
        /// </summary>
        private static List<object> GetScheduleRows(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate)
                .OrderBy(s => s.Name)
                .Select(s => (object)new
                {
                    id = s.Id.IntegerValue,
                    name = s.Name,
                    is_titleblock_revision_schedule = s.IsTitleblockRevisionSchedule
                }).ToList();
        }

        /// <summary>
        /// Wraps one page of items with paging metadata. has_more compares offset plus the returned
        /// count with the total: offset 100 with 50 returned and a total of 160 gives 150 &lt; 160,
        /// so true.
        /// </summary>
        private static object Page<T>(IReadOnlyList<T> items, int totalCount, int limit, int offset)
        {
            limit = Math.Min(Math.Max(limit, 1), 500);
            offset = Math.Max(offset, 0);
            return new
            {
                total_count = totalCount,
                returned_count = items.Count,
                limit,
                offset,
                has_more = offset + items.Count < totalCount,
                items
            };
        }

        /// <summary>
        /// An exact name match, ignoring case, wins over the first schedule whose name contains the
        /// text. Templates are excluded.
        /// </summary>
        private static ViewSchedule FindSchedule(Document doc, string scheduleName)
        {
            string nameTrim = scheduleName.Trim();
            List<ViewSchedule> schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate).ToList();

            return schedules.FirstOrDefault(s => string.Equals(s.Name, nameTrim, StringComparison.OrdinalIgnoreCase))
                ?? schedules.FirstOrDefault(s => s.Name.IndexOf(nameTrim, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The lower-case property names match the JSON member names used elsewhere.
        /// table_column_index is an absolute column number within the body section.
        /// </summary>
        private sealed class ScheduleColumnInfo
        {
            public string name { get; set; } = "";
            public string heading { get; set; } = "";
            public int table_column_index { get; set; }
        }

        /// <summary>
        /// Assigns body column numbers to visible fields in display order, starting at the
        /// section's first column; hidden fields are skipped without using up a number. A blank
        /// heading falls back to the field name.
        /// </summary>
        private static List<ScheduleColumnInfo> GetVisibleScheduleColumns(Document doc, ViewSchedule schedule)
        {
            ScheduleDefinition def = schedule.Definition;
            TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
            int tableColumn = body.FirstColumnNumber;
            List<ScheduleColumnInfo> columns = new List<ScheduleColumnInfo>();
            foreach (ScheduleFieldId fieldId in def.GetFieldOrder())
            {
                ScheduleField field = def.GetField(fieldId);
                if (field.IsHidden)
                {
                    continue;
                }

                string heading = string.IsNullOrWhiteSpace(field.ColumnHeading) ? field.GetName() : field.ColumnHeading;
                columns.Add(new ScheduleColumnInfo
                {
                    name = field.GetName(),
                    heading = heading,
                    table_column_index = tableColumn
                });
                tableColumn++;
            }

            return columns;
        }

        /// <summary>
        /// Carries one validated change from ValidateParameterUpdate into the preview and the
        /// commit loop; parameter holds the live Revit Parameter found during validation.
        /// </summary>
        private sealed class ParameterUpdateValidation
        {
            public bool ok { get; set; }
            public int element_id { get; set; }
            public string parameter_name { get; set; } = "";
            public string value { get; set; } = "";
            public string current_value { get; set; } = "";
            public string storage_type { get; set; } = "";
            public string error { get; set; } = "";
            public Parameter parameter { get; set; }

            /// <summary>
            /// Shows the current value only for valid changes and the error only for invalid ones.
            /// </summary>
            public object ToResult()
            {
                if (ok)
                {
                    return new { ok, element_id, parameter_name, current_value, proposed_value = value, storage_type };
                }
                return new { ok, element_id, parameter_name, proposed_value = value, error };
            }
        }

        /// <summary>
        /// Parses the text by storage type with invariant culture and calls Set inside a try. Any
        /// exception from Set becomes the error text and a false result, leaving rollback or
        /// continuing to the caller. A null string is stored as empty text.
        /// </summary>
        private static bool TrySetParameterValue(Parameter parameter, string value, out string error)
        {
            error = "";
            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        parameter.Set(value ?? "");
                        return true;
                    case StorageType.Integer:
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
                        {
                            parameter.Set(intValue);
                            return true;
                        }
                        error = "Value '" + value + "' is not a valid integer.";
                        return false;
                    case StorageType.Double:
                        if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double doubleValue))
                        {
                            parameter.Set(doubleValue);
                            return true;
                        }
                        error = "Value '" + value + "' is not a valid number in Revit internal units.";
                        return false;
                    case StorageType.ElementId:
                        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idValue))
                        {
                            parameter.Set(new ElementId(idValue));
                            return true;
                        }
                        error = "Value '" + value + "' is not a valid element id.";
                        return false;
                    default:
                        error = "Storage type '" + parameter.StorageType + "' is not supported.";
                        return false;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
