// Stand-in for Revit: the model file format (plain JSON, read and written with Newtonsoft.Json).
// The README documents every field; stubs/models/ holds samples.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    internal class ModelFile
    {
        [JsonProperty("title")] public string Title;
        [JsonProperty("version")] public string Version;
        [JsonProperty("workshared")] public bool Workshared;
        [JsonProperty("family")] public bool Family;
        [JsonProperty("active_view")] public long ActiveView;
        [JsonProperty("worksets")] public List<WorksetData> Worksets = new List<WorksetData>();
        [JsonProperty("warnings")] public List<WarningData> Warnings = new List<WarningData>();
        [JsonProperty("fabrication")] public FabConfigData Fabrication;
        [JsonProperty("elements")] public List<ElementData> Elements = new List<ElementData>();

        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };
        internal static ModelFile Read(string path) { return JsonConvert.DeserializeObject<ModelFile>(File.ReadAllText(path), Settings); }
        internal void Write(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Settings));
        }
        internal static T Clone<T>(T o) { return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o, Settings), Settings); }
    }

    internal class WorksetData
    {
        [JsonProperty("id")] public int Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("kind")] public string Kind = "UserWorkset";
    }

    internal class WarningData
    {
        [JsonProperty("text")] public string Text;
        [JsonProperty("ids")] public List<long> Ids;
    }

    internal class FabConfigData
    {
        [JsonProperty("materials")] public Dictionary<string, string> Materials = new Dictionary<string, string>();
        [JsonProperty("connectors")] public Dictionary<string, string> Connectors = new Dictionary<string, string>();
        [JsonProperty("services")] public List<string> Services = new List<string>();
    }

    internal class ParamData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("storage")] public string Storage = "String";
        [JsonProperty("value")] public object Value;
        [JsonProperty("unit")] public string Unit;
        [JsonProperty("read_only")] public bool ReadOnly;
        [JsonProperty("builtin")] public string BuiltIn;
    }

    internal class FailureData
    {
        [JsonProperty("severity")] public string Severity = "Warning";
        [JsonProperty("text")] public string Text;
        [JsonProperty("resolvable")] public bool Resolvable;
    }

    internal class ElementData
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("uid")] public string Uid;
        [JsonProperty("class")] public string Class = "Element";
        [JsonProperty("category")] public string Category;
        [JsonProperty("name")] public string Name;
        [JsonProperty("type")] public long TypeId = -1;
        [JsonProperty("level")] public long LevelId = -1;
        [JsonProperty("workset")] public int Workset;
        [JsonProperty("view_specific")] public bool ViewSpecific;
        [JsonProperty("owner_view")] public long OwnerView = -1;
        [JsonProperty("params")] public List<ParamData> Params = new List<ParamData>();
        [JsonProperty("point")] public double[] Point;
        [JsonProperty("curve")] public double[][] Curve;
        [JsonProperty("bbox")] public double[][] Bbox;
        [JsonProperty("failure")] public FailureData Failure;
        [JsonProperty("family_name")] public string FamilyName;
        [JsonProperty("fab")] public FabData Fab;
        [JsonProperty("connectors")] public List<ConnectorData> Connectors;
        [JsonProperty("geometry")] public GeometryData Geometry;
        [JsonProperty("view")] public ViewData View;
        [JsonProperty("view_id")] public long ViewId = -1;
        [JsonProperty("link")] public LinkData Link;
        [JsonProperty("linked")] public bool Linked;
        [JsonProperty("in_place")] public bool InPlace;
        [JsonProperty("material")] public long MaterialId = -1;
        [JsonProperty("color")] public string Color;
        [JsonProperty("shading_render")] public bool UseRenderAppearance;
        [JsonProperty("solid")] public bool Solid;
        [JsonProperty("filter")] public FilterData Filter;
        [JsonProperty("view_family")] public string ViewFamily;
    }

    internal class FabData
    {
        [JsonProperty("spool")] public string Spool;
        [JsonProperty("item")] public string Item;
        [JsonProperty("service")] public string Service;
        [JsonProperty("svc")] public string ServiceAbbreviation;
        [JsonProperty("size")] public string Size;
        [JsonProperty("overall_size")] public string OverallSize;
        [JsonProperty("product")] public string Product;
        [JsonProperty("long_desc")] public string LongDescription;
        [JsonProperty("alias")] public string Alias;
        [JsonProperty("notes")] public string Notes;
        [JsonProperty("material")] public int Material;
        [JsonProperty("straight")] public bool Straight;
        [JsonProperty("hanger")] public bool Hanger;
        [JsonProperty("tap")] public bool Tap;
        [JsonProperty("bought_out")] public bool BoughtOut;
        [JsonProperty("custom_id")] public int CustomId;
        [JsonProperty("length")] public double Length;
        [JsonProperty("weight")] public double Weight;
        [JsonProperty("origin")] public double[] Origin;
        [JsonProperty("assembly")] public long Assembly = -1;
        [JsonProperty("rods")] public List<double> Rods;
    }

    internal class ConnectorData
    {
        [JsonProperty("o")] public double[] Origin;
        [JsonProperty("z")] public double[] Direction;
        [JsonProperty("shape")] public string Shape = "Round";
        [JsonProperty("radius")] public double Radius;
        [JsonProperty("connected")] public bool Connected;
        [JsonProperty("body")] public int Body;
        [JsonProperty("system")] public string System;
    }

    internal class GeometryData
    {
        // Boxes are solids given by their corners; triangles are a mesh; "instance" nests
        // another geometry as a GeometryInstance.
        [JsonProperty("boxes")] public List<double[][]> Boxes;
        [JsonProperty("triangles")] public List<double[][]> Triangles;
        [JsonProperty("instance")] public GeometryData Instance;
    }

    internal class ViewData
    {
        [JsonProperty("type")] public string Type = "FloorPlan";
        [JsonProperty("discipline")] public string Discipline = "Coordination";
        [JsonProperty("template")] public bool Template;
        [JsonProperty("template_id")] public long TemplateId = -1;
        [JsonProperty("scale")] public int Scale = 96;
        [JsonProperty("detail")] public string Detail = "Medium";
        [JsonProperty("gen_level")] public long GenLevel = -1;
        [JsonProperty("printable")] public bool? Printable;
        [JsonProperty("titleblock_revision")] public bool TitleblockRevision;
        [JsonProperty("internal_keynote")] public bool InternalKeynote;
        [JsonProperty("non_controlled")] public List<string> NonControlled;
        [JsonProperty("filters")] public List<ViewFilterData> Filters = new List<ViewFilterData>();
        [JsonProperty("overrides")] public Dictionary<string, OverrideData> Overrides = new Dictionary<string, OverrideData>();
        [JsonProperty("section_box")] public double[][] SectionBox;
    }

    internal class ViewFilterData
    {
        [JsonProperty("id")] public long Id;
        [JsonProperty("enabled")] public bool Enabled = true;
        [JsonProperty("visible")] public bool Visible = true;
        [JsonProperty("overrides")] public OverrideData Overrides;
    }

    internal class OverrideData
    {
        [JsonProperty("line")] public string Line;
        [JsonProperty("surface")] public string Surface;
        [JsonProperty("surface_pattern")] public long SurfacePattern = -1;
        [JsonProperty("cut_line")] public string CutLine;
        [JsonProperty("cut")] public string Cut;
        [JsonProperty("line_weight")] public int LineWeight = -1;
        [JsonProperty("halftone")] public bool Halftone;
        [JsonProperty("transparency")] public int Transparency;
    }

    internal class LinkData
    {
        [JsonProperty("path")] public string Path;
        [JsonProperty("project")] public string Project;
        [JsonProperty("model")] public string Model;
        [JsonProperty("unloaded")] public bool Unloaded;
        [JsonProperty("nested")] public bool Nested;
    }

    internal class FilterData
    {
        [JsonProperty("categories")] public List<string> Categories = new List<string>();
        [JsonProperty("rules")] public RuleData Rules;
    }

    // A filter's element filter: "and"/"or" hold children; a rule names a parameter (built-in
    // name or parameter element id), an evaluator (equals, contains, begins_with, greater, less),
    // a value of the storage type, and whether it is inverted.
    internal class RuleData
    {
        [JsonProperty("and")] public List<RuleData> And;
        [JsonProperty("or")] public List<RuleData> Or;
        [JsonProperty("param")] public string Param;
        [JsonProperty("eval")] public string Eval = "equals";
        [JsonProperty("storage")] public string Storage = "String";
        [JsonProperty("value")] public object Value;
        [JsonProperty("not")] public bool Not;
    }
}
