/*
 * Turns the contents of a Revit document into hand-built JSON strings without changing the model:
 * views, view filters with their rules and graphic overrides, parameters and model elements. Query
 * is the entry point. It picks a collection by kind, narrows it with a case-insensitive text match
 * and a count limit, and passes each item to ViewJson, FilterDef, ElementJson or a per-category
 * parameter survey. These builders share a few helpers: Js quotes strings, N formats numbers, Pt
 * converts points from feet to inches, and Try wraps each API read so that a throwing property
 * yields a default instead of aborting the whole answer. SnapshotRoot and Safe pick a folder and a
 * file-name-safe label for saved snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace SelreRel
{
    // Read-only inspection of views, filters, parameters, and model elements, written out as JSON.
    // Everything here only READS; nothing in this file modifies the model.
    public static class Look
    {
        // ---------- JSON helpers ----------

        public static string Js(string s)
        {
            // A null input gives the bare JSON literal null, not a quoted string, so callers can
            // pass possibly-null Revit values straight through.
            if (s == null) return "null";
            var b = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"') b.Append("\\\"");
                else if (c == '\\') b.Append("\\\\");
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') b.Append("\\r");
                else if (c == '\t') b.Append("\\t");
                else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        public static string N(double d)
        {
            // JSON has no token for NaN or infinity, so these come out as null.
            if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
            // Rounds to four places and uses invariant culture, so 1.23456789 becomes 1.2346 with
            // a period even on machines whose locale writes decimal commas, which would otherwise
            // break the JSON.
            return Math.Round(d, 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Revit's internal length unit is the foot, so each coordinate is multiplied by 12; a
        /// point at X = 2.5 ft is written as 30.
        /// </summary>
        static string Pt(XYZ p) // feet -> inches
        {
            return p == null ? "null" : "[" + N(p.X * 12) + "," + N(p.Y * 12) + "," + N(p.Z * 12) + "]";
        }

        /// <summary>
        /// Catches every exception type, not only specific ones. The delegate runs inside the try,
        /// so a property read that throws is caught as well.
        /// </summary>
        static T Try<T>(Func<T> f, T dflt) { try { return f(); } catch { return dflt; } }

        /// <summary>
        /// Returns a real null rather than the text "null" for a missing or invalid colour, so
        /// callers such as the add lambda in Overrides leave the key out. Red 255, green 128, blue
        /// 0 gives #ff8000.
        /// </summary>
        public static string Hex(Color c) { return c == null || !c.IsValid ? null : "#" + c.Red.ToString("x2") + c.Green.ToString("x2") + c.Blue.ToString("x2"); }

        /// <summary>
        /// Values must already be JSON fragments, because only keys are quoted here. Output keeps
        /// the list's order and does not check for duplicate keys.
        /// </summary>
        static string Obj(List<KeyValuePair<string, string>> kv)
        {
            return "{" + string.Join(",", kv.Select(x => Js(x.Key) + ":" + x.Value)) + "}";
        }

        static string Name(Document doc, ElementId id)
        {
            // A null or invalid id gives null, and so does a lookup that throws.
            if (id == null || id == ElementId.InvalidElementId) return null;
            var e = Try(() => doc.GetElement(id), (Element)null);
            return e == null ? null : e.Name;
        }

        // ---------- parameters ----------
        // A parameter's value as a short string, in the way Revit itself displays it.

        public static string Value(Document doc, Parameter p)
        {
            // An unset parameter (HasValue false) gives null, which makes Params and the params
            // survey leave it out.
            if (p == null || !Try(() => p.HasValue, false)) return null;
            string display = Try(() => p.AsValueString(), (string)null); // display string with units
            // The formatted display string takes precedence; only an empty or null one falls back
            // to the raw stored value below.
            if (!string.IsNullOrEmpty(display)) return display;
            switch (p.StorageType)
            {
                case StorageType.String: return Try(() => p.AsString(), (string)null);
                case StorageType.Integer: return Try(() => p.AsInteger().ToString(), (string)null);
                // The raw double is in internal units such as feet and is not converted here.
                case StorageType.Double: return Try(() => N(p.AsDouble()), (string)null);
                // Element-id parameters show the name of the referenced element, or the id's
                // number when that element has no name or cannot be found.
                case StorageType.ElementId: return Try(() => Name(doc, p.AsElementId()) ?? p.AsElementId().ToString(), (string)null);
                default: return null;
            }
        }

        /// <summary>
        /// Keys are the prefix plus the parameter name. An element can carry several parameters
        /// with the same definition name; the first one seen wins, and later ones are skipped even
        /// if the first had no value. Sorting by key keeps the output stable between calls.
        /// </summary>
        public static string Params(Document doc, Element e, string prefix = "")
        {
            var kv = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>();
            // A null element gives an empty object.
            if (e == null) return "{}";
            var ps = Try(() => e.Parameters.Cast<Parameter>().ToList(), new List<Parameter>());
            foreach (var p in ps)
            {
                string name = Try(() => p.Definition.Name, (string)null);
                if (name == null || !seen.Add(name)) continue;
                var val = Value(doc, p);
                if (val != null) kv.Add(new KeyValuePair<string, string>(prefix + name, Js(val)));
            }
            return Obj(kv.OrderBy(x => x.Key).ToList());
        }

        // ---------- view filters ----------

        static string ParamName(Document doc, ElementId id)
        {
            // Resolves a filter rule's parameter id to a readable name, trying the built-in label
            // first, then the parameter element's definition name, then the element's name, then
            // the id text.
            if (id == null) return null;
            long i;
            // Built-in parameters have negative ids, found here by parsing the id's string form.
            // If the label lookup throws, the text "BuiltIn " followed by the number is used
            // instead.
            if (long.TryParse(id.ToString(), out i) && i < 0) // a built-in parameter
            {
                try { return LabelUtils.GetLabelFor((BuiltInParameter)(int)i); } catch { return "BuiltIn " + i; }
            }
            var e = Try(() => doc.GetElement(id), (Element)null);
            var pe = e as ParameterElement;
            // For a parameter element, the definition name is preferred, and the element's own
            // name is the fallback when reading the definition fails.
            if (pe != null) return Try(() => pe.GetDefinition().Name, pe.Name); // project parameter
            return e == null ? id.ToString() : e.Name;
        }

        /// <summary>
        /// Recursive. A logical filter becomes an object whose single key is "or" for a
        /// LogicalOrFilter and "and" for any other logical filter, holding its sub-filters. A
        /// parameter filter becomes an array of rule objects. Any other filter type is reduced to
        /// its class name as a string.
        /// </summary>
        public static string Rules(Document doc, ElementFilter ef)
        {
            if (ef == null) return "null";
            var logical = ef as ElementLogicalFilter;
            if (logical != null)
            {
                var sub = logical.GetFilters().Select(x => Rules(doc, x));
                return "{" + Js(logical is LogicalOrFilter ? "or" : "and") + ":[" + string.Join(",", sub) + "]}";
            }
            var pf = ef as ElementParameterFilter;
            if (pf == null) return Js(ef.GetType().Name);
            var parts = new List<string>();
            foreach (FilterRule r in pf.GetRules())
            {
                // An inverse rule is unwrapped so its inner rule is described, and its op later
                // gets a "not " prefix.
                bool negate = r is FilterInverseRule;
                var inner = negate ? ((FilterInverseRule)r).GetInnerRule() : r;
                string pname = Try(() => ParamName(doc, inner.GetRuleParameter()), (string)null);
                // the comparison, e.g. Equals / Contains / HasValue
                string op = inner.GetType().Name;
                string val = null;
                var sr = inner as FilterStringRule;
                // For typed rules the op comes from the evaluator's class name. An evaluator class
                // FilterStringContains becomes "Contains" after the Replace below, or "not
                // Contains" when the rule is inverted.
                if (sr != null) { op = Try(() => sr.GetEvaluator().GetType().Name, op); val = Try(() => sr.RuleString, (string)null); }
                var dr = inner as FilterDoubleRule;
                // Double rule values are written in internal units, without unit conversion.
                if (dr != null) { op = Try(() => dr.GetEvaluator().GetType().Name, op); val = N(dr.RuleValue); }
                var ir = inner as FilterIntegerRule;
                if (ir != null) { op = Try(() => ir.GetEvaluator().GetType().Name, op); val = ir.RuleValue.ToString(); }
                var er = inner as FilterElementIdRule;
                // Element-id rule values show the referenced element's name when one exists.
                if (er != null) { op = Try(() => er.GetEvaluator().GetType().Name, op); val = Name(doc, er.RuleValue) ?? er.RuleValue.ToString(); }
                // Replace removes every occurrence of "Filter" from the class name, not only a
                // prefix.
                parts.Add("{\"param\":" + Js(pname) + ",\"op\":" + Js((negate ? "not " : "") + op.Replace("Filter", "")) + ",\"value\":" + Js(val) + "}");
            }
            return "[" + string.Join(",", parts) + "]";
        }

        public static string FilterDef(Document doc, ParameterFilterElement f)
        {
            // Category names fall back to the id's text when Category.GetCategory fails for that
            // id.
            var cats = Try(() => f.GetCategories().ToList(), new List<ElementId>());
            var catNames = string.Join(",", cats.Select(id => Js(Try(() => Category.GetCategory(doc, id).Name, id.ToString()))));
            // If reading or describing the rule tree throws, the rules field becomes null.
            return "{\"name\":" + Js(f.Name) + ",\"categories\":[" + catNames + "],\"rules\":" +
                   Try(() => Rules(doc, f.GetElementFilter()), "null") + "}";
        }

        /// <summary>
        /// Only overrides that are actually set appear. A line weight that is zero or negative, or
        /// that falls back to -1, is left out. A transparency of zero is left out, and halftone
        /// appears only when true. With no overrides the result is {}.
        /// </summary>
        static string Overrides(Document doc, OverrideGraphicSettings o)
        {
            var kv = new List<KeyValuePair<string, string>>();
            Action<string, string> add = (k, v) => { if (v != null) kv.Add(new KeyValuePair<string, string>(k, Js(v))); };
            add("line", Hex(Try(() => o.ProjectionLineColor, (Color)null)));
            add("surface", Hex(Try(() => o.SurfaceForegroundPatternColor, (Color)null)));
            add("surface_pattern", Name(doc, Try(() => o.SurfaceForegroundPatternId, ElementId.InvalidElementId)));
            add("cut_line", Hex(Try(() => o.CutLineColor, (Color)null)));
            add("cut", Hex(Try(() => o.CutForegroundPatternColor, (Color)null)));
            int lw = Try(() => o.ProjectionLineWeight, -1); if (lw > 0) kv.Add(new KeyValuePair<string, string>("line_weight", lw.ToString()));
            if (Try(() => o.Halftone, false)) kv.Add(new KeyValuePair<string, string>("halftone", "true"));
            int tr = Try(() => o.Transparency, 0); if (tr > 0) kv.Add(new KeyValuePair<string, string>("transparency", tr.ToString()));
            return Obj(kv);
        }

        // The filters a view uses — those of its template, if it has one, plus its own.
        public static string ViewFilters(Document doc, View v)
        {
            var rows = new List<string>();
            var sources = new List<View>();
            // A view without a template, or whose template id does not resolve to a View, uses
            // only its own filters.
            var tmpl = v.ViewTemplateId != ElementId.InvalidElementId ? doc.GetElement(v.ViewTemplateId) as View : null;
            if (tmpl != null) sources.Add(tmpl);          // the template's settings come first...
            sources.Add(v);                               // ...then the view's own
            // A filter id listed by both the template and the view is reported once. Because the
            // template is processed first, its enabled, visible and override settings are the ones
            // shown.
            var seen = new HashSet<ElementId>();
            foreach (var src in sources)
            {
                var ids = Try(() => src.GetFilters().ToList(), new List<ElementId>());
                foreach (var id in ids)
                {
                    if (!seen.Add(id)) continue;
                    var f = doc.GetElement(id) as ParameterFilterElement;
                    // An id that is not a ParameterFilterElement gets only its name, with no
                    // categories or rules.
                    string def = f != null ? FilterDef(doc, f) : "{\"name\":" + Js(Name(doc, id)) + "}";
                    // Template rows are labelled "template" followed by the template name. Enabled
                    // and visible default to true when they cannot be read.
                    rows.Add("{\"filter\":" + def +
                             ",\"from\":" + Js(src == tmpl ? "template " + tmpl.Name : "view") +
                             ",\"enabled\":" + (Try(() => src.GetIsFilterEnabled(id), true) ? "true" : "false") +
                             ",\"visible\":" + (Try(() => src.GetFilterVisibility(id), true) ? "true" : "false") +
                             ",\"overrides\":" + Try(() => Overrides(doc, src.GetFilterOverrides(id)), "{}") + "}");
                }
            }
            return "[" + string.Join(",", rows) + "]";
        }

        /// <summary>
        /// With full set, the record includes each filter with its definition and overrides, plus
        /// every view parameter. Otherwise it gives only the number of filters.
        /// </summary>
        public static string ViewJson(Document doc, View v, bool full)
        {
            var b = new StringBuilder("{");
            b.Append("\"name\":").Append(Js(v.Name));
            b.Append(",\"id\":").Append(Js(v.Id.ToString()));
            b.Append(",\"type\":").Append(Js(v.ViewType.ToString()));
            // A view with no template gets a null name, which Js writes as JSON null.
            b.Append(",\"template\":").Append(Js(v.IsTemplate ? "(this is a template)" : Name(doc, v.ViewTemplateId)));
            b.Append(",\"discipline\":").Append(Js(Try(() => v.Discipline.ToString(), (string)null)));
            b.Append(",\"sub_discipline\":").Append(Js(Value(doc, Try(() => v.LookupParameter("Sub-Discipline"), (Parameter)null))));
            // Scale is written unquoted as an integer, and 0 when it cannot be read.
            b.Append(",\"scale\":").Append(Try(() => v.Scale, 0));
            b.Append(",\"detail\":").Append(Js(Try(() => v.DetailLevel.ToString(), (string)null)));
            b.Append(",\"level\":").Append(Js(Try(() => v.GenLevel != null ? v.GenLevel.Name : null, (string)null)));
            if (full)
            {
                // If collecting the filters fails, an empty array is written so the JSON stays
                // valid.
                b.Append(",\"filters\":").Append(Try(() => ViewFilters(doc, v), "[]"));
                b.Append(",\"params\":").Append(Params(doc, v));
            }
            else b.Append(",\"filters\":").Append(Try(() => v.GetFilters().Count, 0));
            return b.Append("}").ToString();
        }

        // ---------- elements ----------

        public static string ElementJson(Document doc, Element e)
        {
            var b = new StringBuilder("{");
            b.Append("\"id\":").Append(Js(e.Id.ToString()));
            b.Append(",\"uid\":").Append(Js(e.UniqueId));
            b.Append(",\"category\":").Append(Js(Try(() => e.Category.Name, (string)null)));
            b.Append(",\"class\":").Append(Js(e.GetType().Name));
            b.Append(",\"name\":").Append(Js(Try(() => e.Name, (string)null)));
            // Looks up the element's type so family and type names, and later the type parameters,
            // can be reported; the type is null for elements without one.
            var et = Try(() => doc.GetElement(e.GetTypeId()) as ElementType, (ElementType)null);
            b.Append(",\"family\":").Append(Js(et != null ? Try(() => et.FamilyName, (string)null) : null));
            b.Append(",\"type\":").Append(Js(et != null ? et.Name : null));
            b.Append(",\"level\":").Append(Js(Name(doc, Try(() => e.LevelId, ElementId.InvalidElementId))));
            // Worksets are only read in workshared documents; otherwise the field is null.
            b.Append(",\"workset\":").Append(Js(Try(() => doc.IsWorkshared ? doc.GetWorksetTable().GetWorkset(e.WorksetId).Name : null, (string)null)));
            // location
            var lp = e.Location as LocationPoint;
            var lc = e.Location as LocationCurve;
            // Point-located elements get "at", and curve-located elements get "from" and "to" end
            // points, all in inches.
            if (lp != null) b.Append(",\"at\":").Append(Pt(Try(() => lp.Point, (XYZ)null)));
            if (lc != null) b.Append(",\"from\":").Append(Pt(Try(() => lc.Curve.GetEndPoint(0), (XYZ)null))).Append(",\"to\":").Append(Pt(Try(() => lc.Curve.GetEndPoint(1), (XYZ)null)));
            // fabrication parts — service, item, spool, size, product and length
            var fp = e as FabricationPart;
            if (fp != null)
            {
                // The centreline length is converted from feet to inches like the coordinates.
                b.Append(",\"fabrication\":{")
                 .Append("\"service\":").Append(Js(Try(() => fp.ServiceName, (string)null)))
                 .Append(",\"svc\":").Append(Js(Try(() => fp.ServiceAbbreviation, (string)null)))
                 .Append(",\"item\":").Append(Js(Try(() => fp.ItemNumber, (string)null)))
                 .Append(",\"spool\":").Append(Js(Try(() => fp.SpoolName, (string)null)))
                 .Append(",\"size\":").Append(Js(Try(() => fp.Size, (string)null)))
                 .Append(",\"product\":").Append(Js(Try(() => fp.ProductName, (string)null)))
                 .Append(",\"alias\":").Append(Js(Try(() => fp.Alias, (string)null)))
                 .Append(",\"straight\":").Append(Try(() => fp.IsAStraight(), false) ? "true" : "false")
                 .Append(",\"hanger\":").Append(Try(() => fp.IsAHanger(), false) ? "true" : "false")
                 .Append(",\"length_in\":").Append(Try(() => N(fp.CenterlineLength * 12), "null"))
                 .Append("}");
            }
            // connectors — ducts, pipes and fittings
            var cm = Try(() => fp != null ? fp.ConnectorManager
                    : e is MEPCurve ? ((MEPCurve)e).ConnectorManager
                    : e is FamilyInstance && ((FamilyInstance)e).MEPModel != null ? ((FamilyInstance)e).MEPModel.ConnectorManager : null, (ConnectorManager)null);
            // The connector manager is chosen in order: fabrication part, then MEP curve, then a
            // family instance with an MEP model. Any other element has none and gets no connectors
            // field.
            if (cm != null)
            {
                var cs = new List<string>();
                foreach (Connector c in Try(() => cm.Connectors.Cast<Connector>().ToList(), new List<Connector>()))
                {
                    // Radius is reported in inches only for round connectors; any other profile
                    // shape, or a read that throws, gives 0.
                    double rad = Try(() => c.Shape == ConnectorProfileType.Round ? c.Radius * 12 : 0, 0.0);
                    cs.Add("{\"o\":" + Pt(Try(() => c.Origin, (XYZ)null)) + ",\"r\":" + N(rad) +
                           ",\"connected\":" + (Try(() => c.IsConnected, false) ? "true" : "false") +
                           ",\"system\":" + Js(Try(() => c.MEPSystem != null ? c.MEPSystem.Name : null, (string)null)) + "}");
                }
                b.Append(",\"connectors\":[").Append(string.Join(",", cs)).Append("]");
            }
            // Instance parameters and type parameters are kept in separate objects, so names they
            // share do not collide.
            b.Append(",\"params\":").Append(Params(doc, e));
            if (et != null) b.Append(",\"type_params\":").Append(Params(doc, et));
            return b.Append("}").ToString();
        }

        // ---------- queries ----------

        static bool Matches(Document doc, Element e, string match)
        {
            // An empty or null match accepts every element.
            if (string.IsNullOrEmpty(match)) return true;
            string m = match.ToLowerInvariant();
            var et = Try(() => doc.GetElement(e.GetTypeId()) as ElementType, (ElementType)null);
            // The case-insensitive substring is searched in the category, element name, family
            // name, type name and, for fabrication parts, the service name, so "duct" matches the
            // category "Ducts".
            var hay = new[] {
                Try(() => e.Category.Name, ""), Try(() => e.Name, ""),
                et != null ? Try(() => et.FamilyName, "") : "", et != null ? et.Name : "",
                e is FabricationPart ? Try(() => ((FabricationPart)e).ServiceName, "") : "" };
            return hay.Any(h => (h ?? "").ToLowerInvariant().Contains(m));
        }

        public static string Query(Document doc, string kind, string match, int limit)
        {
            // A limit of zero or less falls back to 200.
            if (limit <= 0) limit = 200;

            if (kind == "views")
            {
                // Templates are included, since every View is collected. The view count is capped
                // at the smaller of the limit and 3000.
                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => string.IsNullOrEmpty(match) || v.Name.ToLowerInvariant().Contains(match.ToLowerInvariant()))
                    .Take(Math.Min(limit, 3000)).ToList();
                // one level of detail for a whole project gets heavy quickly — the full record only for small lists
                bool full = views.Count <= 60;
                // A view whose record throws is written as null, so one bad view does not lose the
                // rest.
                var rows = views.Select(v => Try(() => ViewJson(doc, v, full), "null"));
                return "[" + string.Join(",", rows) + "]";
            }

            if (kind == "filters")
            {
                // which views use each filter — the list alone doesn't say.
                var fs = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .Where(f => string.IsNullOrEmpty(match) || f.Name.ToLowerInvariant().Contains(match.ToLowerInvariant())).ToList();
                // Maps each filter id to the rows for views that use it. Every view is scanned
                // whatever the match, and each filter keeps at most 40 rows.
                var used = new Dictionary<ElementId, List<string>>();
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    var fids = Try(() => v.GetFilters().ToList(), new List<ElementId>());
                    foreach (var id in fids)
                    {
                        if (!used.ContainsKey(id)) used[id] = new List<string>();
                        if (used[id].Count >= 40) continue;
                        used[id].Add("{\"view\":" + Js(v.Name) + ",\"template\":" + (v.IsTemplate ? "true" : "false") +
                                     ",\"enabled\":" + (Try(() => v.GetIsFilterEnabled(id), true) ? "true" : "false") +
                                     ",\"visible\":" + (Try(() => v.GetFilterVisibility(id), true) ? "true" : "false") +
                                     ",\"overrides\":" + Try(() => Overrides(doc, v.GetFilterOverrides(id)), "{}") + "}");
                    }
                }
                // A filter that no view uses gets an empty "used" array.
                var rows = fs.Select(f => "{\"def\":" + FilterDef(doc, f) + ",\"used\":[" + string.Join(",", used.ContainsKey(f.Id) ? used[f.Id] : new List<string>()) + "]}");
                return "[" + string.Join(",", rows) + "]";
            }

            if (kind == "elements")
            {
                var list = new List<string>();
                // Only instance elements that have a category are considered. Collection stops
                // once the limit is reached, and an element whose record throws is written as
                // null.
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    if (e.Category == null || !Matches(doc, e, match)) continue;
                    list.Add(Try(() => ElementJson(doc, e), "null"));
                    if (list.Count >= limit) break;
                }
                return "[" + string.Join(",", list) + "]";
            }

            if (kind == "params")
            {
                var found = new Dictionary<string, Dictionary<string, HashSet<string>>>(); // category -> param -> values
                int scanned = 0;
                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    if (e.Category == null || !Matches(doc, e, match)) continue;
                    // The cap is the larger of the limit and 3000, so a limit of 200 still scans
                    // up to 3000 matching elements.
                    if (++scanned > Math.Max(limit, 3000)) break; // keep the answer small
                    string cat = e.Category.Name;
                    if (!found.ContainsKey(cat)) found[cat] = new Dictionary<string, HashSet<string>>();
                    var ps = Try(() => e.Parameters.Cast<Parameter>().ToList(), new List<Parameter>());
                    foreach (var p in ps)
                    {
                        string name = Try(() => p.Definition.Name, (string)null);
                        if (name == null) continue;
                        // A parameter name is recorded even when none of its values are set, so it
                        // appears with an empty array.
                        if (!found[cat].ContainsKey(name)) found[cat][name] = new HashSet<string>();
                        string val = Value(doc, p);
                        // Keeps at most five distinct sample values per parameter per category;
                        // duplicates do not count, because they are held in a set.
                        if (val != null && found[cat][name].Count < 5) found[cat][name].Add(val);
                    }
                }
                // Categories come out in the order they were first found, and each category's
                // parameters are sorted by name.
                return "{" + string.Join(",", found.Select(c => Js(c.Key) + ":{" + string.Join(",", c.Value.OrderBy(x => x.Key).Select(x => Js(x.Key) + ":[" + string.Join(",", x.Value.Select(Js)) + "]")) + "}")) + "}";
            }

            if (kind == "fabrication")
            {
                // Groups the fabrication parts by service, family and alias, counts each group,
                // and keeps one full ElementJson sample per group for at most the first limit
                // groups.
                var summary = new Dictionary<string, int>();
                var sample = new Dictionary<string, string>();
                foreach (FabricationPart p in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
                {
                    if (!Matches(doc, p, match)) continue;
                    var et = Try(() => doc.GetElement(p.GetTypeId()) as ElementType, (ElementType)null);
                    string k = Try(() => p.ServiceName, "") + " | " + (et != null ? Try(() => et.FamilyName, "") : "") + " | " + Try(() => p.Alias, "");
                    summary[k] = (summary.ContainsKey(k) ? summary[k] : 0) + 1;
                    if (!sample.ContainsKey(k) && sample.Count < limit) sample[k] = Try(() => ElementJson(doc, p), "null");
                }
                // Groups are listed by count, largest first, and groups without a sample get a
                // null example.
                var rows = summary.OrderByDescending(x => x.Value).Select(x => "{\"kind\":" + Js(x.Key) + ",\"count\":" + x.Value + ",\"example\":" + (sample.ContainsKey(x.Key) ? sample[x.Key] : "null") + "}");
                return "[" + string.Join(",", rows) + "]";
            }

            // An unknown kind returns a single JSON string that lists the supported kinds, not an
            // array.
            return Js("Halo's add-in doesn't know the question '" + kind + "' (views, filters, elements, params, fabrication)");
        }

        // ---------- snapshots (saver) ----------
        // Snapshots go into the shared "Halo Software" folder of a OneDrive found through the environment
        // or the user profile; if there is none, into a folder under Documents.

        public static string SnapshotRoot()
        {
            // The candidate folders are the two environment variables first, then profile
            // subfolders whose names start with "OneDrive - ". The first candidate that contains
            // the shared folder wins.
            var bases = new List<string>();
            foreach (string ev in new[] { "OneDriveCommercial", "OneDrive" })
            {
                string p = Environment.GetEnvironmentVariable(ev);
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) bases.Add(p);
            }
            // Errors while listing the profile folder are ignored, so the environment-variable
            // candidates and the Documents fallback still work.
            try { bases.AddRange(Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive - *")); } catch { }
            foreach (string b in bases)
                if (Directory.Exists(Path.Combine(b, "Halo Software")))
                    return Path.Combine(b, "Halo Software", "Claude", "Snapshots");
            // The Documents fallback is returned when no candidate has the shared folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Halo Claude Snapshots");
        }

        /// <summary>
        /// Each invalid file-name character becomes a space, and the result is trimmed. It is then
        /// cut to 60 characters and trimmed again, so a name that ends on a space after cutting
        /// loses it.
        /// </summary>
        public static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, ' ');
            s = s.Trim();
            return s.Length > 60 ? s.Substring(0, 60).Trim() : s;
        }
    }
}
