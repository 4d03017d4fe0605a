// Stand-in for Revit's API: views, their filters and graphic overrides, sheets, schedules, and
// image export (a plain PNG: a renderer isn't rebuilt).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        // Temporary hide/isolate lives with the open view, not in the model.
        internal readonly HashSet<long> Hidden = new HashSet<long>();
        internal HashSet<long> Isolated;

        ViewData V { get { return D.View; } }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                if (Doc.Els.Values.OfType<View>().Any(v => v != this && v.IsTemplate == IsTemplate && v.GetType() == GetType() && v.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + value + " is already in use");
                base.Name = value;
            }
        }

        public ViewType ViewType { get { ViewType t; return Enum.TryParse(V.Type, out t) ? t : ViewType.Undefined; } }
        public bool IsTemplate { get { return V.Template; } }
        public bool CanBePrinted
        {
            get { return V.Printable ?? !(ViewType == ViewType.ProjectBrowser || ViewType == ViewType.SystemBrowser || ViewType == ViewType.Internal || ViewType == ViewType.Undefined); }
        }
        public ViewDiscipline Discipline { get { ViewDiscipline d; return Enum.TryParse(V.Discipline, out d) ? d : ViewDiscipline.Coordination; } }
        public int Scale { get { return V.Scale; } }
        public ViewDetailLevel DetailLevel { get { ViewDetailLevel d; return Enum.TryParse(V.Detail, out d) ? d : ViewDetailLevel.Undefined; } }
        public Level GenLevel { get { return Doc.GetElement(new ElementId(V.GenLevel)) as Level; } }

        public ElementId ViewTemplateId
        {
            get { return new ElementId(V.TemplateId); }
            set
            {
                var t = Doc.GetElement(value) as View;
                if (value != ElementId.InvalidElementId && (t == null || !t.IsTemplate))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("That isn't a view template");
                Doc.Modify(this);
                V.TemplateId = value.Value;
            }
        }

        public ICollection<ElementId> GetNonControlledTemplateParameterIds()
        {
            return (V.NonControlled ?? new List<string>()).Select(n => new ElementId((BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), n))).ToList();
        }

        // A view whose template controls its filters can't change them itself.
        bool TemplateOwnsFilters
        {
            get
            {
                var t = Doc.GetElement(ViewTemplateId) as View;
                return !IsTemplate && t != null && !(t.V.NonControlled ?? new List<string>()).Contains("VIS_GRAPHICS_FILTERS");
            }
        }

        ViewFilterData Filter(ElementId id)
        {
            var f = V.Filters.FirstOrDefault(x => x.Id == id.Value);
            if (f == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter " + id + " isn't applied to the view " + Name);
            return f;
        }

        ViewFilterData FilterToChange(ElementId id)
        {
            if (TemplateOwnsFilters) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view template of " + Name + " controls its filters");
            var f = Filter(id);
            Doc.Modify(this);
            return f;
        }

        public ICollection<ElementId> GetFilters() { return V.Filters.Select(f => new ElementId(f.Id)).ToList(); }
        public bool GetIsFilterEnabled(ElementId id) { return Filter(id).Enabled; }
        public bool GetFilterVisibility(ElementId id) { return Filter(id).Visible; }
        public OverrideGraphicSettings GetFilterOverrides(ElementId id) { return new OverrideGraphicSettings(Filter(id).Overrides); }

        public void AddFilter(ElementId id)
        {
            if (!(Doc.GetElement(id) is ParameterFilterElement)) throw new Autodesk.Revit.Exceptions.ArgumentException(id + " isn't a filter");
            if (V.Filters.Any(f => f.Id == id.Value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to " + Name);
            if (TemplateOwnsFilters) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view template of " + Name + " controls its filters");
            Doc.Modify(this);
            V.Filters.Add(new ViewFilterData { Id = id.Value });
        }

        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings o) { FilterToChange(id).Overrides = ModelFile.Clone(o.Data); }
        public void SetFilterVisibility(ElementId id, bool visible) { FilterToChange(id).Visible = visible; }
        public void SetIsFilterEnabled(ElementId id, bool enabled) { FilterToChange(id).Enabled = enabled; }

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o)
        {
            if (Doc.GetElement(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("No element " + id);
            Doc.Modify(this);
            var e = Doc.GetElement(id);
            if (e != this) Doc.Modify(e);
            if (o.IsEmpty) V.Overrides.Remove(id.ToString());
            else V.Overrides[id.ToString()] = ModelFile.Clone(o.Data);
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId id)
        {
            OverrideData d;
            return new OverrideGraphicSettings(V.Overrides.TryGetValue(id.ToString(), out d) ? d : null);
        }

        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            Isolated = new HashSet<long>(ids.Select(i => i.Value));
            StandIn.Print("Isolated " + ids.Count + " elements in " + Name + " for now");
        }

        public void HideElementsTemporary(ICollection<ElementId> ids)
        {
            foreach (var i in ids) Hidden.Add(i.Value);
            StandIn.Print("Hid " + ids.Count + " elements in " + Name + " for now");
        }

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            // Only TemporaryHideIsolate is handled here, and any other mode returns with no
            // effect, whereas Revit disables whichever temporary mode is passed.
            if (mode != TemporaryViewMode.TemporaryHideIsolate) return;
            Hidden.Clear();
            Isolated = null;
            StandIn.Print("Reset temporary hide/isolate in " + Name);
        }
    }

    /// <summary>
    /// ViewPlan and ViewSheet add nothing to View in this stub, while Revit's classes have members
    /// of their own, such as a sheet's number.
    /// </summary>
    public class ViewPlan : View { }
    public class ViewSheet : View { }

    public class ViewSchedule : View
    {
        public bool IsTitleblockRevisionSchedule { get { return D.View.TitleblockRevision; } }
        public bool IsInternalKeynoteSchedule { get { return D.View.InternalKeynote; } }
    }

    public class View3D : View
    {
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId)
        {
            var t = doc.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (t == null || t.ViewFamily != ViewFamily.ThreeDimensional) throw new Autodesk.Revit.Exceptions.ArgumentException("That isn't a 3D view type");
            int n = 1;
            while (doc.Els.Values.OfType<View3D>().Any(v => v.Name == "{3D} " + n)) n++;
            return (View3D)doc.Create(new ElementData
            {
                Class = "View3D", Category = "OST_Views", Name = "{3D} " + n, TypeId = t.D.Id,
                View = new ViewData { Type = "ThreeD", Detail = "Fine" },
            });
        }

        public void SetSectionBox(BoundingBoxXYZ box)
        {
            Doc.Modify(this);
            D.View.SectionBox = new[] { box.Min.ToArray(), box.Max.ToArray() };
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get { ViewFamily f; return Enum.TryParse(D.ViewFamily, out f) ? f : ViewFamily.Invalid; } }
    }

    public class Viewport : Element { public ElementId ViewId { get { return new ElementId(D.ViewId); } } }
    public class ScheduleSheetInstance : Element { public ElementId ScheduleId { get { return new ElementId(D.ViewId); } } }

    public class OverrideGraphicSettings
    {
        internal readonly OverrideData Data;
        public OverrideGraphicSettings() { Data = new OverrideData(); }
        internal OverrideGraphicSettings(OverrideData d) { Data = d == null ? new OverrideData() : ModelFile.Clone(d); }

        internal bool IsEmpty
        {
            get { return Data.Line == null && Data.Surface == null && Data.SurfacePattern < 0 && Data.CutLine == null && Data.Cut == null && Data.LineWeight < 0 && !Data.Halftone && Data.Transparency == 0; }
        }

        static Color C(string hex) { return Color.FromHex(hex) ?? Color.InvalidColorValue; }
        public Color ProjectionLineColor { get { return C(Data.Line); } }
        public Color SurfaceForegroundPatternColor { get { return C(Data.Surface); } }
        public ElementId SurfaceForegroundPatternId { get { return new ElementId(Data.SurfacePattern); } }
        public Color CutLineColor { get { return C(Data.CutLine); } }
        public Color CutForegroundPatternColor { get { return C(Data.Cut); } }
        public int ProjectionLineWeight { get { return Data.LineWeight; } }
        public bool Halftone { get { return Data.Halftone; } }
        public int Transparency { get { return Data.Transparency; } }

        public OverrideGraphicSettings SetProjectionLineColor(Color c) { Data.Line = c.Hex; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { Data.Surface = c.Hex; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { Data.SurfacePattern = id.Value; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Data.Halftone = h; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int t)
        {
            if (t < 0 || t > 100) throw new Autodesk.Revit.Exceptions.ArgumentException("Transparency is 0 to 100");
            Data.Transparency = t;
            return this;
        }
    }

    public class ImageExportOptions
    {
        internal List<ElementId> Views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public void SetViewsAndSheets(IList<ElementId> ids) { Views = ids.ToList(); }
    }

    // The picture: the view's elements drawn from above as outlines of their boxes, in their
    // override colour, on white. Not a renderer.
    static class Picture
    {
        internal static void Write(Document doc, View v, ImageExportOptions o)
        {
            int w = Math.Max(16, o.PixelSize), h = Math.Max(16, o.PixelSize * 3 / 4);
            var boxes = new FilteredElementCollector(doc, v.Id).Select(e => Tuple.Create(e, e.get_BoundingBox(v))).Where(t => t.Item2 != null).ToList();
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                if (boxes.Count > 0)
                {
                    double x0 = boxes.Min(b => b.Item2.Min.X), x1 = boxes.Max(b => b.Item2.Max.X);
                    double y0 = boxes.Min(b => b.Item2.Min.Y), y1 = boxes.Max(b => b.Item2.Max.Y);
                    double s = Math.Min((w - 20) / Math.Max(1e-6, x1 - x0), (h - 20) / Math.Max(1e-6, y1 - y0));
                    foreach (var b in boxes)
                    {
                        var c = v.GetElementOverrides(b.Item1.Id).ProjectionLineColor;
                        using (var pen = new Pen(c.IsValid ? System.Drawing.Color.FromArgb(c.Red, c.Green, c.Blue) : System.Drawing.Color.Black, 2))
                            g.DrawRectangle(pen, (float)(10 + (b.Item2.Min.X - x0) * s), (float)(h - 10 - (b.Item2.Max.Y - y0) * s),
                                (float)Math.Max(1, (b.Item2.Max.X - b.Item2.Min.X) * s), (float)Math.Max(1, (b.Item2.Max.Y - b.Item2.Min.Y) * s));
                    }
                }
                string file = (o.FilePath ?? Path.Combine(Path.GetTempPath(), "view")) + " - " + v.ViewType + " - " + v.Name + ".png";
                bmp.Save(file, ImageFormat.Png);
                StandIn.Print("Exported " + v.Name + " to " + file);
            }
        }
    }
}
