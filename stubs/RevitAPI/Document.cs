/*
 * Stands in for Revit's API (RevitAPI.dll): the document, read from a model file in JSON (see
 * ../../../shared/STANDIN.md for its shape), its transactions and the few services around it.
 * Every change made through the API records how to undo it; a transaction that is rolled back, or
 * disposed without Commit, runs those undo steps in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal Application(string versionNumber, string versionBuild)
        {
            VersionNumber = versionNumber;
            VersionBuild = versionBuild;
        }

        public string VersionNumber { get; }
        public string VersionBuild { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly SortedDictionary<int, Element> Elements = new SortedDictionary<int, Element>();
        internal readonly Dictionary<int, Category> Categories = new Dictionary<int, Category>();
        internal readonly List<Workset> Worksets = new List<Workset>();
        internal readonly List<FailureMessage> Warnings = new List<FailureMessage>();
        // The open transaction's undo steps; null while no transaction is open.
        private List<Action> _undo;

        internal Document()
        {
        }

        public string Title { get; private set; } = "";
        public string PathName { get; private set; } = "";
        public bool IsReadOnly { get; private set; }
        public bool IsWorkshared { get; private set; }
        public Application Application { get; private set; }
        public ProjectInfo ProjectInformation => Elements.Values.OfType<ProjectInfo>().FirstOrDefault();

        public Element GetElement(ElementId id) =>
            id != null && Elements.TryGetValue(id.IntegerValue, out Element e) ? e : null;

        public IList<FailureMessage> GetWarnings() => Warnings.ToList();
        public WorksetTable GetWorksetTable() => new WorksetTable(this);
        public Units GetUnits() => new Units();

        // Schedule tables are computed each time they are read, so there is nothing to bring up
        // to date here.
        public void Regenerate()
        {
        }

        internal static Document Open(string path)
        {
            JObject m = JObject.Parse(File.ReadAllText(path));
            var doc = new Document
            {
                Title = (string)m["title"] ?? Path.GetFileName(path),
                PathName = (string)m["path"] ?? "",
                IsReadOnly = (bool?)m["read_only"] ?? false,
                IsWorkshared = (bool?)m["workshared"] ?? false,
                Application = new Application((string)m["version_number"] ?? "", (string)m["version_build"] ?? "")
            };
            foreach (JObject c in Items(m, "categories"))
                doc.Categories[(int)c["id"]] = new Category(new ElementId((int)c["id"]), (string)c["name"]);
            foreach (JObject w in Items(m, "worksets"))
                doc.Worksets.Add(new Workset(w));
            foreach (JObject e in Items(m, "elements"))
            {
                Element element = Element.Create((string)e["class"]);
                element.Load(doc, e);
                doc.Elements[element.Id.IntegerValue] = element;
            }
            foreach (JObject w in Items(m, "warnings"))
                doc.Warnings.Add(new FailureMessage(w));
            return doc;
        }

        internal static IEnumerable<JToken> Items(JObject o, string name) => o[name] as JArray ?? new JArray();

        internal int NextId() => Elements.Count == 0 ? 1 : Elements.Keys.Max() + 1;

        internal void Add(Element element)
        {
            Change(() => Elements.Remove(element.Id.IntegerValue));
            Elements[element.Id.IntegerValue] = element;
        }

        // Every change goes through here: outside a started transaction Revit refuses it.
        internal void Change(Action undo)
        {
            if (_undo == null)
                throw new InvalidOperationException("Modifying the document is forbidden outside of a started transaction.");
            _undo.Add(undo);
        }

        internal void Begin()
        {
            if (_undo != null)
                throw new InvalidOperationException("A transaction is already open in this document.");
            _undo = new List<Action>();
        }

        internal void End(bool rollBack)
        {
            if (rollBack)
            {
                for (int i = _undo.Count - 1; i >= 0; i--)
                    _undo[i]();
            }
            _undo = null;
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private bool _started;

        /// <summary>
        /// The name is ignored here, while in Revit it is the transaction's name, shown in the undo
        /// list once the transaction is committed.
        /// </summary>
        public Transaction(Document document, string name)
        {
            _document = document;
        }

        /// <summary>
        /// Start, Commit and RollBack return nothing in this stub, whereas Revit's return a
        /// TransactionStatus.
        /// </summary>
        public void Start()
        {
            _document.Begin();
            _started = true;
        }

        public void Commit() => Finish(false);
        public void RollBack() => Finish(true);

        public void Dispose()
        {
            if (_started)
                RollBack();
        }

        private void Finish(bool rollBack)
        {
            if (!_started)
                throw new InvalidOperationException("The transaction has not been started.");
            _document.End(rollBack);
            _started = false;
        }
    }

    /// <summary>
    /// Format options are fixed per spec in this stub (millimetres, square metres, cubic metres),
    /// however the document was read, while Revit returns the project's own unit settings.
    /// </summary>
    public class Units
    {
        internal Units()
        {
        }

        // The units UnitFormatUtils writes each spec in.
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new FormatOptions(new JObject
        {
            ["unit"] = specTypeId == SpecTypeId.Length ? "millimeters"
                : specTypeId == SpecTypeId.Area ? "squareMeters"
                : specTypeId == SpecTypeId.Volume ? "cubicMeters"
                : throw new ArgumentException("The spec '" + specTypeId?.TypeId + "' has no display units.")
        });
    }

    public class FailureMessage
    {
        private readonly JObject _data;

        internal FailureMessage(JObject data)
        {
            _data = data;
        }

        public string GetDescriptionText() => (string)_data["description"];

        public ICollection<ElementId> GetFailingElements() =>
            Document.Items(_data, "elements").Select(t => new ElementId((int)t)).ToList();
    }

    public enum WorksetKind
    {
        OtherWorkset,
        FamilyWorkset,
        StandardWorkset,
        UserWorkset,
        ViewWorkset
    }

    public class WorksetId
    {
        internal WorksetId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }
    }

    public class Workset
    {
        internal Workset(JObject w)
        {
            Id = new WorksetId((int)w["id"]);
            Name = (string)w["name"] ?? "";
            Kind = Enum.Parse<WorksetKind>((string)w["kind"] ?? "UserWorkset");
            Owner = (string)w["owner"] ?? "";
            IsOpen = (bool?)w["is_open"] ?? true;
        }

        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; }
        public string Owner { get; }
        public bool IsOpen { get; }
    }

    public class WorksetTable
    {
        private readonly Document _document;

        internal WorksetTable(Document document)
        {
            _document = document;
        }

        public Workset GetWorkset(WorksetId id) => _document.Worksets.FirstOrDefault(w => w.Id.IntegerValue == id.IntegerValue);
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private readonly Document _document;

        public FilteredWorksetCollector(Document document)
        {
            _document = document;
        }

        public IEnumerator<Workset> GetEnumerator() => _document.Worksets.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        /// <summary>
        /// A filter is not required here: reading this collector with none applied yields every
        /// element of the document, while Revit throws InvalidOperationException when a collector
        /// with no filter is iterated or counted.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements.Values;
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.IntegerValue == (int)category);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public int GetElementCount() => _elements.Count();

        // The elements are copied before they are handed out, so a caller may change the model
        // while it walks them.
        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> keep)
        {
            _elements = _elements.Where(keep);
            return this;
        }
    }
}
