// Stand-in for Revit's API: elements and their parameters, read from and written to the model file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        internal Document Doc;
        internal ElementData D;

        static readonly Dictionary<string, Func<Element>> Kinds = new Dictionary<string, Func<Element>>
        {
            { "Element", () => new Element() }, { "ElementType", () => new ElementType() }, { "Level", () => new Level() },
            { "Family", () => new Family() }, { "FamilyInstance", () => new FamilyInstance() }, { "FabricationPart", () => new FabricationPart() },
            { "Pipe", () => new Pipe() }, { "Duct", () => new Duct() }, { "View", () => new View() }, { "ViewPlan", () => new ViewPlan() },
            { "View3D", () => new View3D() }, { "ViewSheet", () => new ViewSheet() }, { "ViewSchedule", () => new ViewSchedule() },
            { "Viewport", () => new Viewport() }, { "ScheduleSheetInstance", () => new ScheduleSheetInstance() },
            { "RevitLinkType", () => new RevitLinkType() }, { "RevitLinkInstance", () => new RevitLinkInstance() },
            { "ImportInstance", () => new ImportInstance() }, { "DirectShape", () => new DirectShape() },
            { "PipingSystemType", () => new PipingSystemType() }, { "MechanicalSystemType", () => new MechanicalSystemType() },
            { "Material", () => new Material() }, { "FillPatternElement", () => new FillPatternElement() },
            { "ParameterFilterElement", () => new ParameterFilterElement() }, { "ViewFamilyType", () => new ViewFamilyType() },
            { "ParameterElement", () => new ParameterElement() }, { "AssemblyInstance", () => new AssemblyInstance() },
        };

        internal static Element Make(ElementData d)
        {
            Func<Element> make;
            if (!Kinds.TryGetValue(d.Class ?? "Element", out make)) throw new FormatException("The model file has an element of unknown class '" + d.Class + "'");
            var e = make();
            e.D = d;
            return e;
        }

        public Document Document { get { return Doc; } }
        public ElementId Id { get { return new ElementId(D.Id); } }
        public string UniqueId { get { return D.Uid; } }
        public virtual string Name
        {
            get { return D.Name ?? ""; }
            // Any value is stored, including null or a name another element already uses, and the
            // stub never refuses a rename; Revit throws an ArgumentException when a name is
            // already in use where names must be unique, such as for views and types.
            set { Doc.Modify(this); D.Name = value; }
        }
        public Category Category { get { return D.Category == null ? null : Category.Of(Doc, D.Category); } }
        public ElementId LevelId { get { return new ElementId(D.LevelId); } }
        public WorksetId WorksetId { get { return new WorksetId(D.Workset); } }
        public bool ViewSpecific { get { return D.ViewSpecific; } }
        public ElementId GetTypeId() { return new ElementId(D.TypeId); }

        public Location Location
        {
            get
            {
                if (D.Curve != null) return new LocationCurve(new Line(XYZ.Of(D.Curve[0]), XYZ.Of(D.Curve[1])));
                if (D.Point != null) return new LocationPoint(XYZ.Of(D.Point));
                return null;
            }
        }

        public ParameterSet Parameters { get { return new ParameterSet(D.Params.Select(p => new Parameter(this, p))); } }

        public Parameter LookupParameter(string name)
        {
            var p = D.Params.FirstOrDefault(x => x.Name == name);
            return p == null ? null : new Parameter(this, p);
        }

        public Parameter get_Parameter(BuiltInParameter bip)
        {
            var p = D.Params.FirstOrDefault(x => x.BuiltIn == bip.ToString());
            return p == null ? null : new Parameter(this, p);
        }

        /// <summary>
        /// The view argument is ignored, so the same box comes back for every view. In Revit, a
        /// non-null view gives the element's extent as drawn in that view, and null gives the model
        /// extent.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            double[][] b = D.Bbox;
            if (b == null && D.Geometry != null) b = Geometry.Extent(D.Geometry);
            if (b == null && D.Curve != null)
                b = new[] { D.Curve[0].Zip(D.Curve[1], Math.Min).ToArray(), D.Curve[0].Zip(D.Curve[1], Math.Max).ToArray() };
            if (b == null && D.Point != null) b = new[] { D.Point, D.Point };
            return b == null ? null : new BoundingBoxXYZ { Min = XYZ.Of(b[0]), Max = XYZ.Of(b[1]) };
        }

        /// <summary>
        /// The options are ignored, so the detail level does not change what comes back. Revit
        /// builds the geometry to match Options.DetailLevel and the other option settings.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            return D.Geometry == null ? null : new GeometryElement(D.Geometry);
        }

        // Whether the element shows in a view: model elements on the view's level (or on none),
        // elements drawn in that view, minus those hidden there for now.
        internal bool ShowsIn(View v)
        {
            if (this is ElementType || this is View || D.Category == null || D.Class == "Viewport") return false;
            if (D.ViewSpecific) return D.OwnerView == v.D.Id;
            if (v.Hidden.Contains(D.Id) || (v.Isolated != null && !v.Isolated.Contains(D.Id))) return false;
            if (v.D.View.GenLevel >= 0 && v.ViewType != ViewType.ThreeD) return D.LevelId < 0 || D.LevelId == v.D.View.GenLevel;
            return true;
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get { return D.FamilyName ?? ""; } }
    }

    public class Level : Element { }
    public class Family : Element { public bool IsInPlace { get { return D.InPlace; } } }
    public class DirectShape : Element { }
    public class AssemblyInstance : Element { }
    public class ImportInstance : Element { public bool IsLinked { get { return D.Linked; } } }

    public class FamilyInstance : Element
    {
        public MEPModel MEPModel { get { return D.Connectors == null ? null : new MEPModel(this); } }
    }

    public class MEPModel
    {
        readonly Element _owner;
        internal MEPModel(Element owner) { _owner = owner; }
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(_owner); } }
    }

    public class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get { return new ConnectorManager(this); } }
    }

    public class MEPSystemType : ElementType
    {
        public ElementId MaterialId
        {
            get { return new ElementId(D.MaterialId); }
            set { Doc.Modify(this); D.MaterialId = value.Value; }
        }
        public Color LineColor
        {
            get { return Color.FromHex(D.Color) ?? Color.InvalidColorValue; }
            set { Doc.Modify(this); D.Color = value.Hex; }
        }
    }

    public class Material : Element
    {
        public static ElementId Create(Document doc, string name)
        {
            if (doc.Els.Values.OfType<Material>().Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A material named " + name + " already exists");
            return doc.Create(new ElementData { Class = "Material", Category = "OST_Materials", Name = name }).Id;
        }
        public Color Color
        {
            get { return Color.FromHex(D.Color) ?? Color.InvalidColorValue; }
            set { Doc.Modify(this); D.Color = value.Hex; }
        }
        public bool UseRenderAppearanceForShading
        {
            get { return D.UseRenderAppearance; }
            set { Doc.Modify(this); D.UseRenderAppearance = value; }
        }
    }

    public class FillPatternElement : Element
    {
        public FillPattern GetFillPattern() { return new FillPattern(D.Solid); }
    }

    public class FillPattern
    {
        internal FillPattern(bool solid) { IsSolidFill = solid; }
        public bool IsSolidFill { get; }
    }

    public class ParameterElement : Element
    {
        public Definition GetDefinition() { return new Definition(D.Name); }
    }

    public abstract class Location { }
    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ p) { Point = p; }
        public XYZ Point { get; }
    }
    public class LocationCurve : Location
    {
        internal LocationCurve(Curve c) { Curve = c; }
        public Curve Curve { get; }
    }
    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }
    public class Line : Curve
    {
        readonly XYZ _a, _b;
        internal Line(XYZ a, XYZ b) { _a = a; _b = b; }
        public override XYZ GetEndPoint(int index) { return index == 0 ? _a : _b; }
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class ParameterSet : IEnumerable
    {
        readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public class Parameter
    {
        readonly Element _owner;
        readonly ParamData _p;
        internal Parameter(Element owner, ParamData p) { _owner = owner; _p = p; }

        public Element Element { get { return _owner; } }
        public Definition Definition { get { return new Definition(_p.Name); } }
        public bool IsReadOnly { get { return _p.ReadOnly; } }
        public bool HasValue { get { return _p.Value != null; } }
        public StorageType StorageType
        {
            get { StorageType s; return Enum.TryParse(_p.Storage, out s) ? s : StorageType.None; }
        }

        public string AsString() { return StorageType == StorageType.String ? _p.Value as string : null; }
        public int AsInteger() { return StorageType == StorageType.Integer && _p.Value != null ? Convert.ToInt32(_p.Value, CultureInfo.InvariantCulture) : 0; }
        public double AsDouble() { return StorageType == StorageType.Double && _p.Value != null ? Convert.ToDouble(_p.Value, CultureInfo.InvariantCulture) : 0; }
        public ElementId AsElementId() { return StorageType == StorageType.ElementId && _p.Value != null ? new ElementId(Convert.ToInt64(_p.Value, CultureInfo.InvariantCulture)) : ElementId.InvalidElementId; }

        // The value as Revit shows it: lengths in feet and inches, yes/no as words, an id as the
        // element's name.
        public string AsValueString()
        {
            // Text here uses a fixed format: lengths are rounded to the nearest 1/16 inch, and
            // other doubles are rounded to 4 places with no unit. Revit formats the value with the
            // document's unit settings.
            if (_p.Value == null) return null;
            switch (StorageType)
            {
                case StorageType.String: return AsString();
                case StorageType.Integer: return _p.Unit == "yesno" ? (AsInteger() != 0 ? "Yes" : "No") : AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    if (_p.Unit == "length") return FeetInches(AsDouble());
                    return Math.Round(AsDouble(), 4).ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var e = _owner.Doc.GetElement(AsElementId());
                    return e == null ? null : e.Name;
            }
            return null;
        }

        static string FeetInches(double feet)
        {
            double totalIn = Math.Round(Math.Abs(feet) * 12 * 16) / 16;
            int ft = (int)Math.Floor(totalIn / 12);
            double inch = totalIn - ft * 12;
            return (feet < 0 ? "-" : "") + ft + "' - " + inch.ToString("0.####", CultureInfo.InvariantCulture) + "\"";
        }

        bool Put(StorageType want, object value)
        {
            if (_p.ReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter " + _p.Name + " is read-only");
            if (StorageType != want) return false;
            _owner.Doc.Modify(_owner);
            _p.Value = value;
            return true;
        }

        public bool Set(string value) { return Put(StorageType.String, value); }
        public bool Set(int value) { return Put(StorageType.Integer, (long)value); }
        public bool Set(double value) { return Put(StorageType.Double, value); }
        public bool Set(ElementId value) { return Put(StorageType.ElementId, value.Value); }

        // Text as Revit reads it: lengths with units (10' 6", 3 ft 6 in, 18", 250 mm), a bare
        // number in feet; other numbers as numbers.
        public bool SetValueString(string text)
        {
            if (StorageType != StorageType.Double || text == null) return false;
            double v;
            // Units are read from the text alone, and a bare number always counts as feet. In
            // Revit, a number without units is read in the project's length units.
            if (_p.Unit == "length") { if (!TryLength(text, out v)) return false; }
            else if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            return Put(StorageType.Double, v);
        }

        static readonly Regex LengthPart = new Regex(@"(-?\d+(?:\.\d+)?)\s*('|ft|feet|""|in|inch|inches|mm|cm|m)?", RegexOptions.IgnoreCase);

        static bool TryLength(string text, out double feet)
        {
            feet = 0;
            string rest = text.Replace(" - ", " ").Trim();
            var ms = LengthPart.Matches(rest);
            if (ms.Count == 0 || LengthPart.Replace(rest, "").Trim() != "") return false;
            foreach (Match m in ms)
            {
                double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                switch (m.Groups[2].Value.ToLowerInvariant())
                {
                    case "\"": case "in": case "inch": case "inches": feet += n / 12; break;
                    case "mm": feet += n / 304.8; break;
                    case "cm": feet += n / 30.48; break;
                    case "m": feet += n / 0.3048; break;
                    default: feet += n; break;
                }
            }
            return true;
        }
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Ids that name no element are skipped without error. In Revit, MoveElements throws an
        /// ArgumentException when an id is not in the document.
        /// </summary>
        public static void MoveElements(Document doc, ICollection<ElementId> ids, XYZ by)
        {
            foreach (var id in ids)
            {
                var e = doc.GetElement(id);
                if (e == null) continue;
                doc.Modify(e);
                Shift(e.D, by);
            }
        }

        public static ICollection<ElementId> CopyElements(Document doc, ICollection<ElementId> ids, XYZ by)
        {
            var made = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = doc.GetElement(id);
                // As in MoveElements, a missing id is skipped here, and only the listed elements
                // are cloned. Revit rejects ids that are not in the document.
                if (e == null) continue;
                var d = ModelFile.Clone(e.D);
                d.Uid = null;
                Shift(d, by);
                made.Add(doc.Create(d).Id);
            }
            return made;
        }

        static double[] Add(double[] p, XYZ v) { return p == null ? null : new[] { p[0] + v.X, p[1] + v.Y, p[2] + v.Z }; }

        static void Shift(ElementData d, XYZ v)
        {
            d.Point = Add(d.Point, v);
            if (d.Curve != null) d.Curve = d.Curve.Select(p => Add(p, v)).ToArray();
            if (d.Bbox != null) d.Bbox = d.Bbox.Select(p => Add(p, v)).ToArray();
            if (d.Fab != null) d.Fab.Origin = Add(d.Fab.Origin, v);
            if (d.Connectors != null) foreach (var c in d.Connectors) c.Origin = Add(c.Origin, v);
            Geometry.Shift(d.Geometry, v);
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { }
    public class PipingSystemType : MEPSystemType { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve { }
    public class MechanicalSystemType : MEPSystemType { }
}

namespace Autodesk.Revit.DB.Structure { public enum StructuralType { NonStructural } }
namespace Autodesk.Revit.DB.Electrical { public enum ElectricalSystemType { UndefinedSystemType } }
namespace Autodesk.Revit.DB.Analysis { public enum AnalysisDisplayStyleDiagramType { Contour } }
