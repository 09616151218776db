/*
 * Stands in for Revit's API (RevitAPI.dll): schedules. A schedule's table is computed from the
 * model each time it is read: a header section with the schedule's name, and a body section with
 * the visible fields' headings, then one row per element of the schedule's category in the order
 * of its sort/group fields, with group headers, footers, blank lines and the grand total as set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType
    {
        Header,
        Body
    }

    public enum ScheduleFieldType
    {
        Instance,
        ElementType
    }

    public class ViewSchedule : View
    {
        private ScheduleDefinition _definition;

        public ScheduleDefinition Definition => _definition;
        public bool IsTitleblockRevisionSchedule => (bool?)Data["titleblock_revision"] ?? false;

        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType sectionType, int row, int column) =>
            GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        internal override void Load(Document doc, JObject data)
        {
            base.Load(doc, data);
            _definition = new ScheduleDefinition(doc, data["schedule"] as JObject ?? new JObject());
        }

        internal override Element Copy(int id, string name)
        {
            var copy = (ViewSchedule)base.Copy(id, name);
            copy._definition = _definition.Copy();
            return copy;
        }

        internal List<string[]> Rows(SectionType sectionType)
        {
            ScheduleDefinition def = _definition;
            List<ScheduleField> visible = def.Fields.Where(f => !f.IsHidden).ToList();
            var rows = new List<string[]>();
            string[] Row(string first)
            {
                string[] row = Enumerable.Repeat("", visible.Count).ToArray();
                if (row.Length > 0)
                    row[0] = first;
                return row;
            }

            if (sectionType == SectionType.Header)
            {
                rows.Add(Row(Name));
                return rows;
            }

            rows.Add(visible.Select(f => string.IsNullOrWhiteSpace(f.ColumnHeading) ? f.GetName() : f.ColumnHeading).ToArray());
            List<Element> elements = new FilteredElementCollector(Doc).WhereElementIsNotElementType()
                .Where(e => e.Category != null && e.Category.Id.IntegerValue == def.CategoryId).ToList();
            IOrderedEnumerable<Element> sorted = elements.OrderBy(e => 0);
            // Each sort field is compared here as ordinal display text, so a value of 10 sorts
            // before 9, while Revit orders number fields by their values.
            foreach (ScheduleSortGroupField s in def.SortGroup)
                sorted = sorted.ThenBy(e => def.Fields[s.FieldIndex].Text(e), StringComparer.Ordinal);

            void Emit(List<Element> group, int level)
            {
                if (level == def.SortGroup.Count)
                {
                    rows.AddRange(group.Select(e => visible.Select(f => f.Text(e)).ToArray()));
                    return;
                }

                ScheduleSortGroupField s = def.SortGroup[level];
                foreach (IGrouping<string, Element> g in group.GroupBy(e => def.Fields[s.FieldIndex].Text(e)))
                {
                    if (s.ShowHeader)
                        rows.Add(Row(g.Key));
                    Emit(g.ToList(), level + 1);
                    if (s.ShowFooter)
                        rows.Add(Row(g.Key + ": " + g.Count()));
                    if (s.ShowBlankLine)
                        rows.Add(Row(""));
                }
            }

            Emit(sorted.ToList(), 0);
            if (def.ShowGrandTotal)
                rows.Add(Row("Grand total: " + elements.Count));
            return rows;
        }

        internal int ColumnCount => _definition.Fields.Count(f => !f.IsHidden);
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;

        internal TableData(ViewSchedule schedule)
        {
            _schedule = schedule;
        }

        public TableSectionData GetSectionData(SectionType sectionType) =>
            new TableSectionData(_schedule.Rows(sectionType), _schedule.ColumnCount);
    }

    public class TableSectionData
    {
        private readonly List<string[]> _rows;

        internal TableSectionData(List<string[]> rows, int columns)
        {
            _rows = rows;
            NumberOfColumns = columns;
        }

        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns { get; }
        public int FirstRowNumber => 0;
        public int LastRowNumber => NumberOfRows - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => NumberOfColumns - 1;

        public string GetCellText(int row, int column)
        {
            if (row < 0 || row >= NumberOfRows || column < 0 || column >= NumberOfColumns)
                throw new ArgumentOutOfRangeException(nameof(row), "The cell is outside the section.");
            return _rows[row][column];
        }
    }

    public class ScheduleFieldId
    {
        internal readonly int Index;

        internal ScheduleFieldId(int index)
        {
            Index = index;
        }
    }

    public class ScheduleSortGroupField
    {
        internal int FieldIndex;

        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }

        internal ScheduleSortGroupField Copy() => (ScheduleSortGroupField)MemberwiseClone();
    }

    public class ScheduleDefinition
    {
        internal readonly int CategoryId;
        internal readonly List<ScheduleField> Fields;
        internal List<ScheduleSortGroupField> SortGroup;
        private readonly Document _doc;
        private bool _grandTotal;

        internal ScheduleDefinition(Document doc, JObject schedule)
        {
            _doc = doc;
            CategoryId = (int?)schedule["category"] ?? 0;
            Fields = Document.Items(schedule, "fields").Select(f => new ScheduleField(doc, (JObject)f)).ToList();
            SortGroup = Document.Items(schedule, "sort_group").Select(s => new ScheduleSortGroupField
            {
                FieldIndex = (int)s["field"],
                ShowHeader = (bool?)s["header"] ?? false,
                ShowFooter = (bool?)s["footer"] ?? false,
                ShowBlankLine = (bool?)s["blank_line"] ?? false
            }).ToList();
            _grandTotal = (bool?)schedule["grand_total"] ?? false;
        }

        public bool ShowGrandTotal
        {
            get => _grandTotal;
            set
            {
                bool old = _grandTotal;
                _doc.Change(() => _grandTotal = old);
                _grandTotal = value;
            }
        }

        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int index) => Fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => Fields[fieldId.Index];
        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select((f, i) => new ScheduleFieldId(i)).ToList();
        public IList<ScheduleSortGroupField> GetSortGroupFields() => SortGroup.Select(s => s.Copy()).ToList();

        public void SetSortGroupField(int indexToSet, ScheduleSortGroupField field)
        {
            ScheduleSortGroupField old = SortGroup[indexToSet];
            _doc.Change(() => SortGroup[indexToSet] = old);
            SortGroup[indexToSet] = field.Copy();
        }

        internal ScheduleDefinition Copy()
        {
            var copy = (ScheduleDefinition)MemberwiseClone();
            copy.SortGroup = SortGroup.Select(s => s.Copy()).ToList();
            return copy;
        }
    }

    public class ScheduleField
    {
        private readonly Document _doc;
        private readonly JObject _data;

        internal ScheduleField(Document doc, JObject data)
        {
            _doc = doc;
            _data = data;
        }

        public string ColumnHeading => (string)_data["heading"] ?? "";
        public bool IsHidden => (bool?)_data["hidden"] ?? false;
        public ScheduleFieldType FieldType => Enum.Parse<ScheduleFieldType>((string)_data["field_type"] ?? "Instance");

        // A project parameter of the same name backs the field.
        public ElementId ParameterId =>
            _doc.Elements.Values.OfType<ParameterElement>().FirstOrDefault(p => p.Name == GetName())?.Id ?? ElementId.InvalidElementId;

        public string GetName() => (string)_data["parameter"] ?? "";

        // The spec of the number parameter of that name, wherever the model holds one.
        public ForgeTypeId GetSpecTypeId() =>
            _doc.Elements.Values.Select(e => e.LookupParameter(GetName()))
                .FirstOrDefault(p => p != null && p.StorageType == StorageType.Double)?.Spec ?? new ForgeTypeId("");

        public bool CanTotal()
        {
            ForgeTypeId spec = GetSpecTypeId();
            return spec == SpecTypeId.Length || spec == SpecTypeId.Area || spec == SpecTypeId.Volume || spec == SpecTypeId.Number;
        }

        public FormatOptions GetFormatOptions() => new FormatOptions(_data["format"] as JObject);

        internal string Text(Element element)
        {
            Element owner = FieldType == ScheduleFieldType.ElementType ? _doc.GetElement(element.GetTypeId()) : element;
            return owner?.LookupParameter(GetName())?.AsValueString() ?? "";
        }
    }
}
