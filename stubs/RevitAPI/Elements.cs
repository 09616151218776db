/*
 * Stands in for Revit's API (RevitAPI.dll): elements and their classes. Each element keeps the
 * JSON object it was read from for the values that never change, and fields for those that the
 * API can change (a name, a sheet number, an activated symbol), each change undoable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_TitleBlocks = -2000280,
        OST_Sheets = -2003100
    }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public static bool operator ==(ElementId a, ElementId b) => a?.IntegerValue == b?.IntegerValue;
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public class Category
    {
        internal Category(ElementId id, string name)
        {
            Id = id;
            Name = name;
        }

        public ElementId Id { get; }
        public string Name { get; }
    }

    public class Element
    {
        internal Document Doc;
        internal JObject Data;
        internal List<Parameter> Params = new List<Parameter>();
        private string _name = "";

        internal Element()
        {
        }

        public ElementId Id { get; private set; }

        public string Name
        {
            get => _name;
            set
            {
                string old = _name;
                Doc.Change(() => _name = old);
                _name = value;
            }
        }

        public virtual Category Category =>
            Data["category"] is JToken c && Doc.Categories.TryGetValue((int)c, out Category category) ? category : null;

        public WorksetId WorksetId => new WorksetId((int?)Data["workset"] ?? 0);
        /// <summary>
        /// Pinned can only be read in this stub, while Revit's property can also be set inside a
        /// transaction.
        /// </summary>
        public bool Pinned => (bool?)Data["pinned"] ?? false;
        public IEnumerable<Parameter> Parameters => Params;

        public Location Location
        {
            get
            {
                if (Data["location"]?["point"] is JArray p)
                    return new LocationPoint(new XYZ((double)p[0], (double)p[1], (double)p[2]));
                if (Data["location"]?["curve_length"] is JToken length)
                    return new LocationCurve(new Curve((double)length));
                return null;
            }
        }

        public ElementId GetTypeId() => new ElementId((int?)Data["type"] ?? -1);
        public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) => Params.FirstOrDefault(p => p.BuiltIn == parameterId);

        internal static Element Create(string className) => className switch
        {
            "ProjectInfo" => new ProjectInfo(),
            "Level" => new Level(),
            "ElementType" => new ElementType(),
            "Family" => new Family(),
            "FamilySymbol" => new FamilySymbol(),
            "FamilyInstance" => new FamilyInstance(),
            "Room" => new Architecture.Room(),
            "View" => new View(),
            "ViewSheet" => new ViewSheet(),
            "ViewSchedule" => new ViewSchedule(),
            "ParameterElement" => new ParameterElement(),
            "RevitLinkType" => new RevitLinkType(),
            "RevitLinkInstance" => new RevitLinkInstance(),
            _ => new Element()
        };

        internal virtual void Load(Document doc, JObject data)
        {
            Doc = doc;
            Data = data;
            Id = new ElementId((int)data["id"]);
            _name = (string)data["name"] ?? "";
            Params = Document.Items(data, "parameters").Select(p => new Parameter(this, (JObject)p)).ToList();
        }

        // A copy under a new id and name, with parameters of its own, as View.Duplicate makes.
        internal virtual Element Copy(int id, string name)
        {
            var copy = (Element)MemberwiseClone();
            copy.Id = new ElementId(id);
            copy._name = name;
            copy.Params = Params.Select(p => p.CopyFor(copy)).ToList();
            return copy;
        }
    }

    public class ProjectInfo : Element
    {
        public new string Name => Text("Project Name");
        public string Number => Text("Project Number");
        public string Address => Text("Project Address");
        public string ClientName => Text("Client Name");
        public string BuildingName => Text("Building Name");
        public string Author => Text("Author");

        private string Text(string parameterName) => LookupParameter(parameterName)?.AsString() ?? "";
    }

    public class Level : Element
    {
        public double Elevation => (double)Data["elevation"];
    }

    public class ElementType : Element
    {
        public virtual string FamilyName => (string)Data["family_name"] ?? "";
    }

    public class Family : Element
    {
        // A family's category is its FamilyCategory; the family element itself has none.
        public override Category Category => null;
        public Category FamilyCategory => base.Category;
    }

    public class FamilySymbol : ElementType
    {
        private bool _active;

        public Family Family => Doc.GetElement(new ElementId((int)Data["family"])) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => _active;

        public void Activate()
        {
            Doc.Change(() => _active = false);
            _active = true;
        }

        internal override void Load(Document doc, JObject data)
        {
            base.Load(doc, data);
            _active = (bool?)data["active"] ?? true;
        }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Doc.GetElement(GetTypeId()) as FamilySymbol;
    }

    public class ParameterElement : Element
    {
        public InternalDefinition GetDefinition() => new InternalDefinition(Name, SpecTypeId.Named((string)Data["spec"]), null);
    }

    public class RevitLinkType : ElementType
    {
        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference((string)Data["path"] ?? "");
    }

    public class RevitLinkInstance : Element
    {
        /// <summary>
        /// A loaded link gives an empty document here, with no elements, categories, worksets or
        /// title, while Revit returns the linked model itself; an unloaded link gives null in both.
        /// </summary>
        public Document GetLinkDocument() => (bool?)Data["loaded"] == true ? new Document() : null;
    }

    public class ExternalFileReference
    {
        private readonly string _path;

        internal ExternalFileReference(string path)
        {
            _path = path;
        }

        public ModelPath GetAbsolutePath() => new ModelPath(_path);
    }

    public class ModelPath
    {
        internal readonly string Path;

        internal ModelPath(string path)
        {
            Path = path;
        }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public class Location
    {
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point)
        {
            Point = point;
        }

        public XYZ Point { get; }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; }
    }

    public class XYZ
    {
        internal XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Curve
    {
        internal Curve(double length)
        {
            Length = length;
        }

        public double Length { get; }
    }

    public enum ViewType
    {
        FloorPlan,
        CeilingPlan,
        Elevation,
        Section,
        ThreeD,
        Legend,
        Schedule,
        DrawingSheet
    }

    public enum ViewDuplicateOption
    {
        Duplicate,
        AsDependent,
        WithDetailing
    }

    public class View : Element
    {
        public ViewType ViewType => Enum.Parse<ViewType>((string)Data["view_type"]);
        public int Scale => (int?)Data["scale"] ?? 1;
        public bool IsTemplate => (bool?)Data["template"] ?? false;
        public bool CanBePrinted => (bool?)Data["printable"] ?? false;

        public bool CanViewBeDuplicated(ViewDuplicateOption option) =>
            !(option == ViewDuplicateOption.AsDependent && (this is ViewSchedule || this is ViewSheet));

        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option))
                throw new InvalidOperationException("The view cannot be duplicated with this option.");
            int n = 1;
            while (Doc.Elements.Values.OfType<View>().Any(v => v.Name == Name + " Copy " + n))
                n++;
            Element copy = Copy(Doc.NextId(), Name + " Copy " + n);
            Doc.Add(copy);
            return copy.Id;
        }
    }

    public class SpatialElement : Element
    {
    }

    public class ViewSheet : View
    {
        private string _number = "";

        /// <summary>
        /// Any text is accepted here, including a number another sheet already holds, while Revit
        /// refuses a sheet number that is already in use.
        /// </summary>
        public string SheetNumber
        {
            get => _number;
            set
            {
                string old = _number;
                Doc.Change(() => _number = old);
                _number = value;
            }
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Items(Data, "placed_views").Select(t => new ElementId((int)t)));

        /// <summary>
        /// Only the sheet is added in this stub, and its number starts empty; Revit also places an
        /// instance of the title block on the new sheet and gives the sheet a number of its own.
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (document.GetElement(titleBlockTypeId) is not FamilySymbol symbol
                || symbol.Category?.Id.IntegerValue != (int)BuiltInCategory.OST_TitleBlocks)
                throw new ArgumentException("The id is not a title block type.", nameof(titleBlockTypeId));
            var sheet = new ViewSheet();
            sheet.Load(document, JObject.FromObject(new
            {
                id = document.NextId(),
                name = "Unnamed",
                category = (int)BuiltInCategory.OST_Sheets,
                view_type = nameof(ViewType.DrawingSheet),
                printable = true
            }));
            document.Add(sheet);
            return sheet;
        }

        internal override void Load(Document doc, JObject data)
        {
            base.Load(doc, data);
            _number = (string)data["number"] ?? "";
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public string Number => (string)Data["number"] ?? "";
        public Level Level => Doc.GetElement(new ElementId((int?)Data["level"] ?? -1)) as Level;
        public double Area => (double?)Data["area"] ?? 0;
        public double Perimeter => (double?)Data["perimeter"] ?? 0;
    }
}
