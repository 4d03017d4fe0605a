/*
 * Reads the current colours of piping and duct system types and of fabrication services in a Revit
 * document, applies new colours in one transaction, and loads or saves a shared colour standard
 * file. Read counts drawn elements per system type and per service, then builds SysRow entries.
 * Each entry's Current colour comes from the type's material or line colour, or from the service
 * filter's override in the target view. Apply takes rows whose New differs from Current and writes
 * materials and line colours for types, or filters with overrides for services. On success it
 * moves New into Current. LoadStandard and SaveStandard share the Entry pattern and Key, so
 * standard entries match by kind and name ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace SelreRel
{
    /// Colours piping and duct system types and fabrication services.
    ///
    /// Each system type gets a "Halo - <system>" material (material colour, render-appearance shading off) and the same line colour.
    /// Each fabrication service gets a "Halo - Service - <service>" parameter filter on the fabrication categories, coloured the same,
    /// added to the target view.
    ///
    /// Standard: a "System Colors.json" file in the OneDrive "Halo Software" folder, entries of kind, name and colour.
    public static class SysColors
    {
        /// <summary>
        /// Material names are this prefix plus Safe(system name), e.g. a system "Hot Water" gives
        /// "Halo - Hot Water"; HaloMaterial looks them up ignoring case.
        /// </summary>
        public const string MatPrefix = "Halo - ";
        /// <summary>
        /// FindFilter, Apply and the stale-filter sweep all rely on service filters being named
        /// this prefix plus Safe(service).
        /// </summary>
        public const string FilterPrefix = "Halo - Service - ";

        // The categories whose elements are counted per system type and service
        private static readonly BuiltInCategory[] Drawn = Tags.Cats.Select(c => c.Cat).ToArray();
        // What the filters go on
        private static readonly BuiltInCategory[] FabCats = { BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_FabricationPipework };

        // ---- Read ---------------------------------------------------------------------------------------------------

        /// Every system type with at least one element drawn on it, with the colour it is at now and how many elements use it,
        /// plus every fabrication service in use; with all = true also every system type and every loaded service.
        public static List<SysRow> Read(Document doc, View view, bool all)
        {
            // Element count per system type id; a type absent from the map reads as zero through
            // TryGetValue.
            Dictionary<ElementId, int> byType = new Dictionary<ElementId, int>();
            // Service names are counted ignoring case, so "CW" and "cw" from different parts share
            // one count and one row.
            Dictionary<string, int> byService = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            ElementMulticategoryFilter draw = new ElementMulticategoryFilter(Drawn.ToList());
            // Only instances in the Drawn categories are counted, not types.
            foreach (Element e in new FilteredElementCollector(doc).WherePasses(draw).WhereElementIsNotElementType())
            {
                FabricationPart fp = e as FabricationPart;
                // A fabrication part counts toward its service; a service that resolves to an
                // empty string gets no count and so no row.
                if (fp != null) { string s = ServiceOf(fp); if (s != "") { int c; byService.TryGetValue(s, out c); byService[s] = c + 1; } }
                // The piping parameter is tried before the duct one, and the break after the first
                // valid id means an element counts toward one system type at most.
                foreach (BuiltInParameter bip in new[] { BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM })
                {
                    Parameter par = null;
                    // A throwing lookup is treated as the element having no such parameter.
                    try { par = e.get_Parameter(bip); }
                    catch { }
                    // Only id-valued parameters can name a system type.
                    if (par == null || par.StorageType != StorageType.ElementId) continue;
                    ElementId t = par.AsElementId();
                    if (t == null || t == ElementId.InvalidElementId) continue;
                    // TryGetValue leaves c at 0 for a new id, so the first hit stores 1.
                    int c; byType.TryGetValue(t, out c); byType[t] = c + 1; break;
                }
            }

            List<SysRow> rows = new List<SysRow>();
            foreach (MEPSystemType t in new FilteredElementCollector(doc).OfClass(typeof(MEPSystemType)).Cast<MEPSystemType>())
            {
                int n; byType.TryGetValue(t.Id, out n);
                // Unused types are kept only when all is set, with Parts = 0.
                if (n == 0 && !all) continue;
                // Types that are neither piping nor mechanical get no kind and make no row.
                string kind = t is PipingSystemType ? "Piping" : t is MechanicalSystemType ? "Duct" : null;
                if (kind == null) continue;
                rows.Add(new SysRow { Kind = kind, Name = t.Name, TypeId = t.Id, Parts = n, Current = TypeColor(doc, t) });
            }

            HashSet<string> services = new HashSet<string>(byService.Keys, StringComparer.OrdinalIgnoreCase);
            if (all)
            {
                // Loaded services, not just ones with parts - otherwise a service nobody drew yet can never be coloured
                try
                {
                    FabricationConfiguration fc = FabricationConfiguration.GetFabricationConfiguration(doc);
                    if (fc != null) foreach (FabricationService s in fc.GetAllLoadedServices())
                    {
                        // Text up to the first ':' is cut off as in ServiceOf, so a loaded "Plant:
                        // CW" and a part reporting "CW" land on the same set entry.
                        try { string n = s.Name ?? ""; int i = n.IndexOf(':'); services.Add((i >= 0 ? n.Substring(i + 1) : n).Trim()); }
                        catch { }
                    }
                }
                catch { }
            }
            foreach (string s in services)
            {
                // Loaded services with no parts get Parts = 0.
                int n; byService.TryGetValue(s, out n);
                rows.Add(new SysRow { Kind = "Fabrication", Name = s, Parts = n, Current = ServiceColor(doc, view, s) });
            }
            // Piping first, then Duct, then Fabrication, each sorted by name ignoring case.
            return rows.OrderBy(r => r.Kind == "Fabrication" ? 2 : r.Kind == "Piping" ? 0 : 1).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// Service from the Fabrication Service Name parameter, else from ServiceName with any prefix up to ':' cut off
        public static string ServiceOf(FabricationPart fp)
        {
            // A blank or missing parameter falls through to ServiceName.
            try { Parameter p = fp.get_Parameter(BuiltInParameter.FABRICATION_SERVICE_NAME); string s = p == null ? "" : (p.AsString() ?? "").Trim(); if (s != "") return s; }
            catch { }
            // Only the text after the first ':' is kept, e.g. "A:B:C" gives "B:C"; any failure
            // yields "".
            try { string n = (fp.ServiceName ?? "").Trim(); int i = n.IndexOf(':'); return i >= 0 ? n.Substring(i + 1).Trim() : n; }
            catch { return ""; }
        }

        /// <summary>
        /// Material colour wins over line colour; a black line colour (0,0,0) counts as no colour,
        /// leaving Current null.
        /// </summary>
        private static string TypeColor(Document doc, MEPSystemType t)
        {
            try { Material m = t.MaterialId == ElementId.InvalidElementId ? null : doc.GetElement(t.MaterialId) as Material; if (m != null && m.Color != null && m.Color.IsValid) return Hex(m.Color); }
            catch { }
            try { if (t.LineColor != null && t.LineColor.IsValid && (t.LineColor.Red != 0 || t.LineColor.Green != 0 || t.LineColor.Blue != 0)) return Hex(t.LineColor); }
            catch { }
            return null;
        }
        private static string ServiceColor(Document doc, View view, string service)
        {
            // Reads from the same view Apply writes to, so Current reflects what Apply set.
            ParameterFilterElement f = FindFilter(doc, service); View v = Target(doc, view);
            if (f == null || v == null) return null;
            // A filter that is not on the view or is disabled reports no colour; the surface
            // foreground pattern colour is the one Apply sets.
            try { if (!v.GetFilters().Contains(f.Id) || !v.GetIsFilterEnabled(f.Id)) return null; Color c = v.GetFilterOverrides(f.Id).SurfaceForegroundPatternColor; return c != null && c.IsValid ? Hex(c) : null; }
            catch { return null; }
        }

        /// The view to write to: the view's template when it controls the view's filters, otherwise the view itself.
        public static View Target(Document doc, View v)
        {
            if (v == null) return null;
            if (v.IsTemplate) return v;
            // The template is used when its non-controlled parameter list lacks the filters
            // parameter; if the template is missing or cannot be read, the view itself is used.
            try { if (v.ViewTemplateId != ElementId.InvalidElementId) { View t = doc.GetElement(v.ViewTemplateId) as View; if (t != null && !t.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS))) return t; } }
            catch { }
            return v;
        }

        private static ParameterFilterElement FindFilter(Document doc, string service)
        {
            // Safe is applied so the lookup name matches the name Apply creates.
            string name = FilterPrefix + Safe(service);
            return new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().FirstOrDefault(f => String.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// Apply the rows whose New is set, or roll back if nothing can be done
        public static string Apply(Document doc, View view, List<SysRow> rows)
        {
            // The comparison ignores case, so a New of "#AABBCC" against a Current of "#aabbcc" is
            // no change.
            List<SysRow> todo = rows.Where(r => r.New != null && !String.Equals(r.New, r.Current, StringComparison.OrdinalIgnoreCase)).ToList();
            if (todo.Count == 0) return "Nothing changed.";
            int types = 0, svc = 0; List<string> skipped = new List<string>();
            // Target and the solid fill id are resolved once and reused for every row.
            View tg = Target(doc, view); ElementId solid = SpoolUi.Solid(doc);

            // All rows share one transaction, so the whole run is one undo step.
            using (Transaction tx = new Transaction(doc, "A & S: system colors"))
            {
                tx.Start();
                foreach (SysRow r in todo)
                {
                    try
                    {
                        // ToColor throws on text with fewer than six characters after the '#'; the
                        // catch below records that row as skipped and the loop goes on.
                        Color c = ToColor(r.New);
                        if (r.Kind == "Fabrication")
                        {
                            if (tg == null) { skipped.Add(r.Name + ": open a view first"); continue; }
                            // Drop other service filters whose names end with this service's name
                            string tail = "- " + Safe(r.Name);
                            // ToList materialises the collector before anything is deleted; failed
                            // deletions are ignored.
                            foreach (ParameterFilterElement stale in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().ToList())
                                if (stale.Name.StartsWith(FilterPrefix, StringComparison.OrdinalIgnoreCase) && stale.Name.EndsWith(tail, StringComparison.OrdinalIgnoreCase)
                                    && !String.Equals(stale.Name, FilterPrefix + Safe(r.Name), StringComparison.OrdinalIgnoreCase))
                                { try { doc.Delete(stale.Id); } catch { } }
                            // The filter matches FABRICATION_SERVICE_NAME on the fabrication categories
                            ParameterFilterElement f = FindFilter(doc, r.Name);
                            // The rule compares FABRICATION_SERVICE_NAME with the unsanitised
                            // name, while the filter name uses Safe(name); an existing filter is
                            // reused without its rule being checked.
                            if (f == null) f = ParameterFilterElement.Create(doc, FilterPrefix + Safe(r.Name), FabCats.Select(bc => new ElementId(bc)).ToList(), new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.FABRICATION_SERVICE_NAME), r.Name)));
                            if (!tg.GetFilters().Contains(f.Id)) tg.AddFilter(f.Id);
                            OverrideGraphicSettings o = new OverrideGraphicSettings();
                            o.SetProjectionLineColor(c); o.SetSurfaceForegroundPatternColor(c); // solid fill, when the model has one
                            if (solid != ElementId.InvalidElementId) o.SetSurfaceForegroundPatternId(solid);
                            tg.SetFilterOverrides(f.Id, o);
                            // Visibility and enabled are both set, so the override shows even if
                            // the filter was hidden or disabled before.
                            tg.SetFilterVisibility(f.Id, true);
                            tg.SetIsFilterEnabled(f.Id, true);
                            svc++;
                        }
                        else
                        {
                            // TypeId from Read may point at a type deleted since; that row is
                            // skipped.
                            MEPSystemType t = doc.GetElement(r.TypeId) as MEPSystemType;
                            if (t == null) { skipped.Add(r.Name + ": the system type is gone"); continue; }
                            // The material is found by name, or created when missing
                            Material m = HaloMaterial(doc, r.Name); m.Color = c; try { m.UseRenderAppearanceForShading = false; } catch { }
                            // Material and line colour get the same value, and TypeColor reads
                            // either one back.
                            t.MaterialId = m.Id; t.LineColor = c;
                            types++;
                        }
                        // Only rows that got this far are updated, so a second Apply with the same
                        // list skips them.
                        r.Current = r.New; r.New = null;
                    }
                    catch (Exception ex) { skipped.Add(r.Name + ": " + ex.Message); }
                }
                // When no row succeeded, the rollback also undoes any stale filter deletions, and
                // the message lists why each row failed.
                if (types + svc == 0) { tx.RollBack(); return "Nothing could be changed:\n" + String.Join("\n", skipped); }
                tx.Commit();
            }
            StringBuilder msg = new StringBuilder();
            if (types > 0) msg.Append(types + " system type" + (types == 1 ? "" : "s") + " now use their colour (material \"Halo - …\" and line colour).\n");
            // tg is not null here, because svc counts only rows that passed the tg check.
            if (svc > 0) msg.Append(svc + " fabrication service" + (svc == 1 ? "" : "s") + " coloured by filter in " + (tg.IsTemplate ? "the view template \"" + tg.Name + "\" (every view using it)" : "this view") + ".\n");
            msg.Append("One step in Undo: A & S: system colors.");
            if (skipped.Count > 0) msg.Append("\n\nNot changed:\n" + String.Join("\n", skipped));
            return msg.ToString();
        }

        private static Material HaloMaterial(Document doc, string system)
        {
            // Looked up by name ignoring case; when none exists, Material.Create makes one and its
            // id is fetched back as a Material.
            string name = MatPrefix + Safe(system);
            return new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x => String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? doc.GetElement(Material.Create(doc, name)) as Material;
        }

        // ---- Names, colours, standard -------------------------------------------------------------------------------

        public static string Safe(string s) { return Regex.Replace((s ?? "").Trim(), @"[\\:{}\[\]|;<>?`~]", "-"); }
        /// <summary>
        /// Each channel becomes two lowercase hex digits, e.g. (255,128,0) gives "#ff8000".
        /// </summary>
        public static string Hex(Color c) { return "#" + c.Red.ToString("x2") + c.Green.ToString("x2") + c.Blue.ToString("x2"); }
        /// <summary>
        /// Reads the first six characters after any leading '#', e.g. "#FF8000" gives 255,128,0.
        /// </summary>
        public static Color ToColor(string hex) { hex = (hex ?? "").TrimStart('#'); return new Color(Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16)); }

        public static string StandardPath()
        {
            // The commercial folder variable is tried before the personal one; the first existing
            // "Halo Software" folder wins and the json file need not exist yet, while null means
            // neither folder was found.
            foreach (string evName in new[] { "OneDriveCommercial", "OneDrive" })
            {
                string r = Environment.GetEnvironmentVariable(evName);
                if (String.IsNullOrEmpty(r)) continue;
                string dir = Path.Combine(r, "Halo Software");
                if (Directory.Exists(dir)) return Path.Combine(dir, "System Colors.json");
            }
            return null;
        }
        /// <summary>
        /// Entries are found by pattern, not parsed as JSON; keys must appear in the order kind,
        /// name, color and the colour must be '#' and six hex digits, or the entry is ignored.
        /// </summary>
        private static readonly Regex Entry = new Regex("\\{\\s*\"kind\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*\"name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*\"color\"\\s*:\\s*\"(#[0-9a-fA-F]{6})\"");

        public static Dictionary<string, string> LoadStandard(string path)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (path == null || !File.Exists(path)) return map;
            // Keys come from Key, values are lowercase colours; a later duplicate entry overwrites
            // an earlier one, and a missing file gives an empty map.
            foreach (Match m in Entry.Matches(File.ReadAllText(path))) map[Key(Unesc(m.Groups[1].Value), Unesc(m.Groups[2].Value))] = m.Groups[3].Value.ToLowerInvariant();
            return map;
        }
        public static int SaveStandard(string path, IEnumerable<SysRow> rows)
        {
            List<string[]> merged = new List<string[]>();
            if (File.Exists(path)) foreach (Match m in Entry.Matches(File.ReadAllText(path))) merged.Add(new[] { Unesc(m.Groups[1].Value), Unesc(m.Groups[2].Value), m.Groups[3].Value.ToLowerInvariant() });
            int n = 0;
            // Rows with Shown set replace any existing entry with the same Key; n counts those
            // rows.
            foreach (SysRow r in rows) if (r.Shown != null) { merged.RemoveAll(x => Key(x[0], x[1]) == Key(r.Kind, r.Name)); merged.Add(new[] { r.Kind, r.Name, r.Shown.ToLowerInvariant() }); n++; }
            StringBuilder sb = new StringBuilder("[\n");
            // Sorted by kind, then by name ignoring case.
            List<string[]> sorted = merged.OrderBy(x => x[0]).ThenBy(x => x[1], StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < sorted.Count; i++) sb.Append("  {\"kind\": \"" + Esc(sorted[i][0]) + "\", \"name\": \"" + Esc(sorted[i][1]) + "\", \"color\": \"" + sorted[i][2] + "\"}" + (i < sorted.Count - 1 ? ",\n" : "\n"));
            sb.Append("]\n");
            // Written to a .tmp file without a byte order mark, then moved over the original.
            string tmp = path + ".tmp"; File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path); File.Move(tmp, path);
            return n;
        }
        /// <summary>
        /// Kind is lowercased and name trimmed and lowercased, e.g. ("Piping", " Hot Water ") gives
        /// "piping|hot water".
        /// </summary>
        public static string Key(string kind, string name) { return (kind ?? "").ToLowerInvariant() + "|" + (name ?? "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Backslashes are escaped before quotes so the backslash added for a quote is not doubled.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
        /// <summary>
        /// Drops the backslash before any character, reversing Esc.
        /// </summary>
        private static string Unesc(string s) { return Regex.Replace(s ?? "", "\\\\(.)", "$1"); }
    }

    /// <summary>
    /// Wraps a raw window handle so it can be passed where an IWin32Window owner is expected.
    /// </summary>
    internal class Owner : System.Windows.Forms.IWin32Window { public IntPtr Handle { get; set; } }
}
