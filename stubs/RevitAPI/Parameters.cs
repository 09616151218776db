/*
 * Stands in for Revit's API (RevitAPI.dll): parameters, their type ids, and the document's display
 * units (lengths in whole millimetres, areas and volumes in square and cubic metres with two
 * decimals, plain numbers as they are), all written with the invariant culture.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum BuiltInParameter
    {
        LEVEL_PARAM,
        SCHEDULE_LEVEL_PARAM,
        INSTANCE_REFERENCE_LEVEL_PARAM,
        ROOM_DEPARTMENT,
        PHASE_CREATED,
        PHASE_DEMOLISHED,
        SHEET_DRAWN_BY,
        SHEET_APPROVED_BY
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? "";
        }

        public string TypeId { get; }

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a?.TypeId == b?.TypeId;
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("spec:area");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("spec:volume");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");

        internal static ForgeTypeId Named(string spec) => spec switch
        {
            "Length" => Length,
            "Area" => Area,
            "Volume" => Volume,
            _ => Number
        };
    }

    public abstract class Definition
    {
        private readonly ForgeTypeId _group;

        internal Definition(string name, ForgeTypeId group)
        {
            Name = name;
            _group = group;
        }

        public string Name { get; }
        public ForgeTypeId GetGroupTypeId() => _group;
    }

    public class InternalDefinition : Definition
    {
        private readonly ForgeTypeId _dataType;

        internal InternalDefinition(string name, ForgeTypeId dataType, ForgeTypeId group) : base(name, group)
        {
            _dataType = dataType;
        }

        public ForgeTypeId GetDataType() => _dataType;
    }

    public class Parameter
    {
        internal readonly BuiltInParameter? BuiltIn;
        internal readonly ForgeTypeId Spec;
        private Element _owner;
        private object _value;

        internal Parameter(Element owner, JObject p)
        {
            _owner = owner;
            StorageType = Enum.Parse<StorageType>((string)p["storage"]);
            Spec = StorageType == StorageType.Double ? SpecTypeId.Named((string)p["spec"]) : new ForgeTypeId("");
            Definition = new InternalDefinition((string)p["name"], Spec, new ForgeTypeId((string)p["group"]));
            IsReadOnly = (bool?)p["read_only"] ?? false;
            if (p["builtin"] is JToken builtIn)
                BuiltIn = Enum.Parse<BuiltInParameter>((string)builtIn);
            JToken v = p["value"];
            if (v != null && v.Type != JTokenType.Null)
            {
                _value = StorageType switch
                {
                    StorageType.Integer => (int)v,
                    StorageType.Double => (double)v,
                    StorageType.ElementId => new ElementId((int)v),
                    _ => (string)v
                };
            }
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => _value != null;

        public string AsString() => _value as string;
        public int AsInteger() => _value is int i ? i : 0;
        public double AsDouble() => _value is double d ? d : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString() => StorageType switch
        {
            StorageType.Integer => AsInteger().ToString(CultureInfo.InvariantCulture),
            StorageType.Double => UnitFormatUtils.Text(Spec, AsDouble()),
            StorageType.ElementId => _owner.Doc.GetElement(AsElementId())?.Name,
            _ => AsString()
        };

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        internal Parameter CopyFor(Element owner)
        {
            var copy = (Parameter)MemberwiseClone();
            copy._owner = owner;
            return copy;
        }

        private bool Store(StorageType storage, object value)
        {
            if (IsReadOnly)
                throw new InvalidOperationException("The parameter is read-only.");
            if (storage != StorageType)
                return false;
            object old = _value;
            _owner.Doc.Change(() => _value = old);
            _value = value;
            return true;
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
    }

    public static class UnitFormatUtils
    {
        /// <summary>
        /// The units and forEditing arguments are ignored here, so the text always comes from the
        /// fixed units in Text, while Revit formats with the display settings held in the Units
        /// passed in.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) => Text(specTypeId, value);

        internal static string Text(ForgeTypeId spec, double feetBased)
        {
            if (spec == SpecTypeId.Length)
                return Math.Round(feetBased * 304.8).ToString("0", CultureInfo.InvariantCulture);
            if (spec == SpecTypeId.Area)
                return (feetBased * 0.09290304).ToString("0.00", CultureInfo.InvariantCulture) + " m²";
            if (spec == SpecTypeId.Volume)
                return (feetBased * 0.028316846592).ToString("0.00", CultureInfo.InvariantCulture) + " m³";
            if (spec == SpecTypeId.Number)
                return feetBased.ToString(CultureInfo.InvariantCulture);
            throw new ArgumentException("The spec '" + spec?.TypeId + "' has no display units.");
        }
    }

    public static class LabelUtils
    {
        // "unit:squareMeters" reads "Square meters".
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            string words = Regex.Replace(unitTypeId.TypeId.Substring(unitTypeId.TypeId.IndexOf(':') + 1), "([A-Z])", " $1").ToLowerInvariant();
            return words.Length == 0 ? "" : char.ToUpperInvariant(words[0]) + words.Substring(1);
        }
    }

    public enum RoundingMethod
    {
        Nearest,
        Up,
        Down
    }

    public class FormatOptions
    {
        private readonly JObject _format;

        internal FormatOptions(JObject format)
        {
            _format = format;
        }

        public bool UseDefault => _format == null;
        public double Accuracy => (double?)_format?["accuracy"] ?? 0.01;
        /// <summary>
        /// Rounding and the suppression of zeros are fixed values in this stub, not read from the
        /// format, while Revit reports each as it is set for the project or the field.
        /// </summary>
        public RoundingMethod RoundingMethod => RoundingMethod.Nearest;
        public bool SuppressTrailingZeros => false;
        public bool SuppressLeadingZeros => false;
        public ForgeTypeId GetUnitTypeId() => new ForgeTypeId("unit:" + (string)_format?["unit"]);
    }
}
