// Stand-in for Revit's API (RevitAPI.dll): ids, points, colours, enums, attributes and exceptions.
// Revit can't run here; this in-memory stand-in is written from the add-in's calls (see README).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// The mode is dropped and the attribute has no Mode property, unlike Revit's attribute,
        /// which keeps the mode for Revit to read when it runs the command. The option given to
        /// RegenerationAttribute below is dropped the same way.
        /// </summary>
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }
    public class InternalException : ApplicationException { public InternalException(string m) : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m) : base(m) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m) : base(m) { } }
    public class FileNotFoundException : ApplicationException { public FileNotFoundException(string m) : base(m) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory c) { Value = (int)c; }
        public ElementId(BuiltInParameter p) { Value = (int)p; }
        public long Value { get; }
        public bool Equals(ElementId o) { return !ReferenceEquals(o, null) && o.Value == Value; }
        public override bool Equals(object o) { return Equals(o as ElementId); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        public static bool operator ==(ElementId a, ElementId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new WorksetId(-1);
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId o) { return !ReferenceEquals(o, null) && o.IntegerValue == IntegerValue; }
        public override bool Equals(object o) { return Equals(o as WorksetId); }
        public override int GetHashCode() { return IntegerValue; }
        public override string ToString() { return IntegerValue.ToString(); }
        public static bool operator ==(WorksetId a, WorksetId b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(WorksetId a, WorksetId b) { return !(a == b); }
    }

    public class XYZ
    {
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public override string ToString() { return "(" + X + ", " + Y + ", " + Z + ")"; }
        internal static XYZ Of(double[] a) { return a == null || a.Length < 3 ? null : new XYZ(a[0], a[1], a[2]); }
        internal double[] ToArray() { return new[] { X, Y, Z }; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Transform
    {
        public XYZ BasisZ { get; internal set; }
    }

    public class Color
    {
        readonly bool _valid;
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; _valid = true; }
        Color() { }
        public static Color InvalidColorValue { get { return new Color(); } }
        /// <summary>
        /// Red, Green and Blue give 0 on a colour that isn't valid, where Revit throws on reading
        /// them.
        /// </summary>
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get { return _valid; } }
        internal string Hex { get { return _valid ? "#" + Red.ToString("x2") + Green.ToString("x2") + Blue.ToString("x2") : null; } }
        internal static Color FromHex(string h)
        {
            if (string.IsNullOrEmpty(h)) return null;
            h = h.TrimStart('#');
            return new Color(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
        }
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    // The stand-in's own numbering: negative, as built-in ids are.
    public enum BuiltInCategory
    {
        OST_PipeCurves = -2000101, OST_PipeFitting = -2000102, OST_PipeAccessory = -2000103, OST_FlexPipeCurves = -2000104,
        OST_DuctCurves = -2000111, OST_DuctFitting = -2000112, OST_DuctAccessory = -2000113, OST_FlexDuctCurves = -2000114,
        OST_FabricationPipework = -2000121, OST_FabricationDuctwork = -2000122, OST_FabricationHangers = -2000123,
        OST_PipingSystem = -2000131, OST_DuctSystem = -2000132, OST_MechanicalEquipment = -2000133, OST_PlumbingFixtures = -2000134,
        OST_IOSModelGroups = -2000141, OST_IOSDetailGroups = -2000142,
        OST_Walls = -2000151, OST_Doors = -2000152, OST_Floors = -2000153, OST_GenericModel = -2000154, OST_Levels = -2000155,
        OST_Views = -2000161, OST_Sheets = -2000162, OST_Viewports = -2000163, OST_Schedules = -2000164, OST_ScheduleGraphics = -2000165,
        OST_RvtLinks = -2000171, OST_Materials = -2000172, OST_Assemblies = -2000173, OST_ImportObjectStyles = -2000174,
        OST_Grids = -2000175, OST_TextNotes = -2000176,
    }

    public enum BuiltInParameter
    {
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1000101, RBS_DUCT_SYSTEM_TYPE_PARAM = -1000102, FABRICATION_SERVICE_NAME = -1000103,
        VIS_GRAPHICS_FILTERS = -1000104, ALL_MODEL_INSTANCE_COMMENTS = -1000105, CURVE_ELEM_LENGTH = -1000106,
        FABRICATION_PART_MATERIAL = -1000107, VIEW_DESCRIPTION = -1000108, ELEM_TYPE_PARAM = -1000109,
        RBS_SYSTEM_NAME_PARAM = -1000110, FABRICATION_SERVICE_ABBREVIATION = -1000111, ALL_MODEL_MARK = -1000112,
    }

    static class Names
    {
        internal static readonly Dictionary<BuiltInCategory, string> Categories = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_PipeCurves, "Pipes" }, { BuiltInCategory.OST_PipeFitting, "Pipe Fittings" },
            { BuiltInCategory.OST_PipeAccessory, "Pipe Accessories" }, { BuiltInCategory.OST_FlexPipeCurves, "Flex Pipes" },
            { BuiltInCategory.OST_DuctCurves, "Ducts" }, { BuiltInCategory.OST_DuctFitting, "Duct Fittings" },
            { BuiltInCategory.OST_DuctAccessory, "Duct Accessories" }, { BuiltInCategory.OST_FlexDuctCurves, "Flex Ducts" },
            { BuiltInCategory.OST_FabricationPipework, "MEP Fabrication Pipework" }, { BuiltInCategory.OST_FabricationDuctwork, "MEP Fabrication Ductwork" },
            { BuiltInCategory.OST_FabricationHangers, "MEP Fabrication Hangers" }, { BuiltInCategory.OST_PipingSystem, "Piping Systems" },
            { BuiltInCategory.OST_DuctSystem, "Duct Systems" }, { BuiltInCategory.OST_MechanicalEquipment, "Mechanical Equipment" },
            { BuiltInCategory.OST_PlumbingFixtures, "Plumbing Fixtures" }, { BuiltInCategory.OST_IOSModelGroups, "Model Groups" },
            { BuiltInCategory.OST_IOSDetailGroups, "Detail Groups" }, { BuiltInCategory.OST_Walls, "Walls" }, { BuiltInCategory.OST_Doors, "Doors" },
            { BuiltInCategory.OST_Floors, "Floors" }, { BuiltInCategory.OST_GenericModel, "Generic Models" }, { BuiltInCategory.OST_Levels, "Levels" },
            { BuiltInCategory.OST_Views, "Views" }, { BuiltInCategory.OST_Sheets, "Sheets" }, { BuiltInCategory.OST_Viewports, "Viewports" },
            { BuiltInCategory.OST_Schedules, "Schedules" }, { BuiltInCategory.OST_ScheduleGraphics, "Schedule Graphics" },
            { BuiltInCategory.OST_RvtLinks, "RVT Links" }, { BuiltInCategory.OST_Materials, "Materials" }, { BuiltInCategory.OST_Assemblies, "Assemblies" },
            { BuiltInCategory.OST_ImportObjectStyles, "Imports in Families" }, { BuiltInCategory.OST_Grids, "Grids" }, { BuiltInCategory.OST_TextNotes, "Text Notes" },
        };

        internal static readonly Dictionary<BuiltInParameter, string> Parameters = new Dictionary<BuiltInParameter, string>
        {
            { BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type" }, { BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type" },
            { BuiltInParameter.FABRICATION_SERVICE_NAME, "Fabrication Service Name" }, { BuiltInParameter.VIS_GRAPHICS_FILTERS, "V/G Overrides Filters" },
            { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments" }, { BuiltInParameter.CURVE_ELEM_LENGTH, "Length" },
            { BuiltInParameter.FABRICATION_PART_MATERIAL, "Part Material" }, { BuiltInParameter.VIEW_DESCRIPTION, "Title on Sheet" },
            { BuiltInParameter.ELEM_TYPE_PARAM, "Type" }, { BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "System Name" },
            { BuiltInParameter.FABRICATION_SERVICE_ABBREVIATION, "Fabrication Service Abbreviation" }, { BuiltInParameter.ALL_MODEL_MARK, "Mark" },
        };
    }

    public static class LabelUtils
    {
        /// <summary>
        /// Labels are fixed English text, where Revit gives them in the language of its user
        /// interface.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter p)
        {
            string s;
            if (!Names.Parameters.TryGetValue(p, out s)) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a built-in parameter: " + (int)p);
            return s;
        }
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Sheet, Schedule, Drafting, Legend }
    public enum TemporaryViewMode { TemporaryHideIsolate }
    public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset, OtherWorkset }
    public enum LinkedFileStatus { NotFound, Unloaded, Loaded }
    public enum LinkLoadResultType { LinkLoaded, LinkNotFound, LinkNotLoaded }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1 }
    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets }
    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets }
    public enum FailureSeverity { Warning, Error }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage }
    public enum FitDirectionType { Horizontal }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_150 }
}
