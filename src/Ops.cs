/*
 * Runs one named operation, with a dictionary of arguments, against the running Revit session and
 * returns a Reply that carries JSON text and, for a snapshot, a base64 PNG. Run handles "status"
 * first, because it works with no model open. It then refuses any operation in the Writes set
 * while Link.CanEdit is off, and passes everything else to a handler. Read handlers resolve ids
 * and views through shared helpers and page their output through Rows. Changing handlers go
 * through Change, which wraps the work in one transaction and uses Failures to collect Revit's
 * messages. Errors meant for the caller are raised as LinkError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace SelreRel
{
    /// <summary>
    /// Everything that can be asked of the model, as one "op" and a handful of named fields.
    /// Reads the model any time; changing it is refused unless you've switched Claude
    /// Can Edit on.
    /// </summary>
    public static class Ops
    {
        /// <summary>
        /// Text of the LinkError raised when an operation listed in Writes arrives while editing is
        /// switched off.
        /// </summary>
        public const string LookOnly =
            "Claude can only look in this Revit right now. To let Claude make changes, " +
            "click \"Claude Look Only\" on the A & S tab so it says \"Claude Can Edit\".";

        /// <summary>The operations that change (or can change) the model. Looking is always
        /// allowed; these need the Edit switch.</summary>
        static readonly HashSet<string> Writes = new HashSet<string>
        {
            "set_parameters", "color_elements", "delete_elements",
            "move_elements", "copy_elements", "create_3d_view",
        };

        /// <summary>
        /// Every argument is read through the J helpers with a default, so a missing key falls back
        /// instead of failing. The order of the checks matters: status runs before the open-model
        /// check, and the edit check runs before the switch, so no listed write reaches its handler
        /// while editing is off.
        /// </summary>
        public static Reply Run(UIApplication app, string op, Dictionary<string, object> a)
        {
            var ui = app.ActiveUIDocument;
            if (op == "status") return Status(app);              // works with no model open
            if (ui == null) throw new LinkError("No model is open in Revit.");
            var doc = ui.Document;

            // Only op names in Writes are gated here; every other op runs whatever the Edit switch
            // says.
            if (Writes.Contains(op) && !Link.CanEdit) throw new LinkError(LookOnly);

            switch (op)
            {
                // The current selection is shown with a default page size of 500, and ids that no
                // longer resolve to an element are dropped.
                case "get_selection":    return Rows(ui.Selection.GetElementIds()
                                                    .Select(doc.GetElement).Where(e => e != null), a, 500);
                case "get_elements":     return GetElements(ui, a);
                // Look.Query is given the kind (default "views"), the match text (default empty)
                // and a limit (default 200).
                case "query":            return new Reply { Json = Look.Query(doc,
                                             J.S(a, "kind", "views"), J.S(a, "match", ""),
                                             (int)J.D(a, "limit", 200)) };
                case "select":           return Select(ui, a);
                case "open_view":        return OpenView(ui, a);
                case "isolate":          return Isolate(ui, a);
                case "get_view":         return GetView(ui, a);
                case "snapshot":         return Snapshot(ui, a);
                case "set_parameters":   return SetParameters(doc, a);
                case "color_elements":   return ColorElements(ui, a);
                // Ids is resolved once for the undo title and again inside the transaction. The
                // reported count comes from what doc.Delete returns, which can include dependent
                // elements removed along with the requested ones.
                case "delete_elements":  return Change(doc, "Claude: delete " + Ids(doc, a).Count + " element(s)",
                                             r => { var d = doc.Delete(Ids(doc, a));
                                                    r.Json = "{\"deleted\":" + d.Count + "}"; });
                // The offset comes from Vec in inches. The count in the reply is resolved again
                // after the move.
                case "move_elements":    return Change(doc, J.S(a, "title", "Claude: move elements"),
                                             r => { ElementTransformUtils.MoveElements(doc, Ids(doc, a), Vec(a));
                                                    r.Json = "{\"moved\":" + Ids(doc, a).Count + "}"; });
                case "copy_elements":    return Change(doc, J.S(a, "title", "Claude: copy elements"),
                                             r => { var n = ElementTransformUtils.CopyElements(doc, Ids(doc, a), Vec(a));
                                                    // CopyElements returns the ids of the new copies,
                                                    // and these are written out as a JSON array.
                                                    r.Json = "{\"new_ids\":" + J.Write(n) + "}"; });
                case "create_3d_view":   return Create3D(ui, a);
                case "run_csharp":       return Script.Run(app, ui, a);
            }
            // Reached only when no case matched the op name.
            throw new LinkError("Halo's add-in doesn't know '" + op + "'.");
        }

        /// <summary>
        /// Builds an ElementId from a 64-bit integer. Every numeric id in this class goes through
        /// it.
        /// </summary>
        public static ElementId Id(long n) => new ElementId(n);

        // ----- helpers used by all ops -------------------------------------------

        static List<ElementId> Ids(Document doc, Dictionary<string, object> a)
        {
            // Each entry is tried as an integer id first; anything that does not parse is tried as
            // a UniqueId string. Entries that resolve to no element are silently left out, so the
            // list can be shorter than the input. Duplicates are kept.
            var ids = new List<ElementId>();
            foreach (var v in J.L(a, "ids"))                     // numbers, or strings that are digits
            {
                if (long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                {
                    var id = Id(n);
                    if (doc.GetElement(id) != null) ids.Add(id);
                }
                else
                {
                    var e = doc.GetElement(Convert.ToString(v));
                    if (e != null) ids.Add(e.Id);
                }
            }
            return ids;
        }

        /// <summary>A 3-element vector in INCHES → Revit feet. One unit system across the API.</summary>
        static XYZ Vec(Dictionary<string, object> a)
        {
            // The vector is converted from inches to Revit's internal feet. For example, [12, 0,
            // -6] becomes (1, 0, -0.5). Any count other than three is refused.
            var v = J.L(a, "by");
            if (v.Count != 3) throw new LinkError("'by' must be [x, y, z] in inches.");
            return new XYZ(Convert.ToDouble(v[0]) / 12.0, Convert.ToDouble(v[1]) / 12.0, Convert.ToDouble(v[2]) / 12.0);
        }

        /// <summary>Which parameters an op should return. Absent or empty → the full set.</summary>
        static List<string> Fields(Dictionary<string, object> a)
        {
            // A null result tells Link.Summary to return its full set of fields.
            var v = J.L(a, "fields");
            return v.Count == 0 ? null : v.Select(x => Convert.ToString(x)).ToList();
        }

        /// <summary>
        /// The whole sequence is always enumerated so that "total" is the true count, while rows
        /// are built only for the window after the offset. For example, with 250 elements, offset
        /// 100 and limit 50, the reply holds elements 101 to 150 with total 250 and returned 50.
        /// </summary>
        static Reply Rows(IEnumerable<Element> els, Dictionary<string, object> a, int dfltLimit)
        {
            int limit = (int)J.D(a, "limit", dfltLimit), offset = (int)J.D(a, "offset", 0);
            bool deep = J.B(a, "params", false);
            var fields = Fields(a);
            var rows = new List<string>();
            int total = 0;
            foreach (var e in els)
            {
                total++;
                // Elements before the offset, and those after the page is full, are counted but
                // not serialised.
                if (total <= offset || rows.Count >= limit) continue;   // still count them — the model needs 'total'
                // With "params" true, each row is Look.ElementJson's full dump; otherwise it is
                // Link.Summary limited to the requested fields. An element that throws while being
                // serialised is skipped, so returned can be below limit while total still counts
                // it.
                try { rows.Add(deep ? Look.ElementJson(e.Document, e) : Link.Summary(e, fields)); } catch { }
            }
            return new Reply { Json = "{\"total\":" + total + ",\"offset\":" + offset + ",\"returned\":" + rows.Count
                                    + ",\"elements\":[" + string.Join(",", rows) + "]}" };
        }

        /// <summary>The view the op is pointed at: by name, by id, or the active one.</summary>
        static View FindView(Document doc, Dictionary<string, object> a, View dflt)
        {
            // A view_id wins only if it parses and resolves to a View; otherwise the code falls
            // through to the name. Names are matched case-insensitively against non-template
            // views: an exact match first, then the first view whose name contains the text. A
            // name with no match throws. When neither key is given, dflt is returned, and it may
            // be null.
            string byId = J.S(a, "view_id", null), name = J.S(a, "view", null);
            if (!string.IsNullOrEmpty(byId) && long.TryParse(byId, out var n) && doc.GetElement(Id(n)) is View v) return v;
            if (!string.IsNullOrEmpty(name))
            {
                var all = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(x => !x.IsTemplate).ToList();
                return all.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(x => x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? throw new LinkError("No view named '" + name + "'.");
            }
            return dflt;
        }

        // ----- the read operations ------------------------------------------------

        static Reply Status(UIApplication app)
        {
            // Builds the status JSON by hand, with strings escaped through Look.Js.
            var ui = app.ActiveUIDocument;
            var models = new List<string>();
            foreach (Document d in app.Application.Documents)
            {
                // Family documents are listed only when one is the active document; other open
                // family documents are skipped.
                if (d.IsFamilyDocument && ui != null && ui.Document.Equals(d)) { }   // keep the family being edited
                else if (d.IsFamilyDocument) continue;
                // IsLinked is read inside a try, so a document that throws is reported as not
                // linked.
                bool linked = false; try { linked = d.IsLinked; } catch { }
                models.Add("{\"title\":" + Look.Js(d.Title) + ",\"path\":" + Look.Js(d.PathName)
                    + ",\"active\":" + (ui != null && ui.Document.Equals(d) ? "true" : "false")
                    + ",\"linked\":" + (linked ? "true" : "false")
                    + ",\"workshared\":" + (d.IsWorkshared ? "true" : "false")
                    + ",\"family\":" + (d.IsFamilyDocument ? "true" : "false") + "}");
            }
            var sb = new System.Text.StringBuilder("{");
            sb.Append("\"revit\":").Append(Look.Js(app.Application.VersionNumber + " (" + app.Application.VersionBuild + ")"));
            // The add-in's version is reported as major.minor.build.
            sb.Append(",\"addin\":").Append(Look.Js(typeof(Ops).Assembly.GetName().Version.ToString(3)));
            sb.Append(",\"user\":").Append(Look.Js(app.Application.Username));
            sb.Append(",\"can_edit\":").Append(Link.CanEdit ? "true" : "false");
            // A fixed text note that goes out with every status reply.
            sb.Append(",\"csharp\":").Append(Look.Js("C# 5 (Revit 2023/2024: no $\"\" strings, no ?. , no => members, no nameof, no out var)"));
            sb.Append(",\"models\":[").Append(string.Join(",", models)).Append("]");
            // The active view, the selection count and the open views are added only when a UI
            // document exists. An open view whose id does not resolve to a View appears as null.
            if (ui != null)
            {
                var av = ui.Document.ActiveView;
                sb.Append(",\"active_view\":").Append(Look.ViewJson(ui.Document, av, false));
                sb.Append(",\"selected\":").Append(ui.Selection.GetElementIds().Count);
                sb.Append(",\"open_views\":[").Append(string.Join(",",
                    ui.GetOpenUIViews().Select(u => ui.Document.GetElement(u.ViewId) as View)
                      .Select(v => v != null ? "{\"id\":" + v.Id + ",\"name\":" + Look.Js(v.Name) + "}" : "null"))).Append("]");
            }
            return new Reply { Json = sb.Append('}').ToString() };
        }

        static Reply GetElements(UIDocument ui, Dictionary<string, object> a)
        {
            var doc = ui.Document;
            // When ids are given, only those elements are returned, with a default page of 500;
            // every other filter below is ignored.
            if (J.L(a, "ids").Count > 0)
                return Rows(Ids(doc, a).Select(doc.GetElement), a, 500);

            FilteredElementCollector col;
            // in_view may be a JSON boolean or text. True means the active view, and false becomes
            // null, which searches the whole model. The text "active" or "true" also means the
            // active view. Any other text is looked up as a view name, which throws if no view
            // matches.
            string scope = a != null && a.TryGetValue("in_view", out object iv) && iv is bool ? ((bool)iv ? "true" : null) : J.S(a, "in_view", null);
            if (!string.IsNullOrEmpty(scope))
            {
                var v = scope == "active" || scope == "true" ? doc.ActiveView : FindView(doc, new Dictionary<string, object> { { "view", scope } }, null);
                col = new FilteredElementCollector(doc, v.Id);
            }
            else col = new FilteredElementCollector(doc);
            // "types" chooses between element types and placed instances.
            col = J.B(a, "types", false) ? col.WhereElementIsElementType() : col.WhereElementIsNotElementType();

            string catName = J.S(a, "category", null);
            if (!string.IsNullOrEmpty(catName))
            {
                // A name starting with OST_ that parses as a BuiltInCategory is used directly.
                // Anything else, including an OST_ name that fails to parse, is matched
                // case-insensitively against the document's category names.
                if (catName.StartsWith("OST_") && Enum.TryParse(catName, out BuiltInCategory bic))
                    col = col.OfCategory(bic);
                else
                {
                    var cat = doc.Settings.Categories.OfType<Category>()
                        .FirstOrDefault(c => string.Equals(c.Name, catName, StringComparison.OrdinalIgnoreCase));
                    if (cat == null) throw new LinkError("No category named '" + catName + "'. Use the name shown in Revit (e.g. 'MEP Fabrication Pipework') or a BuiltInCategory (e.g. OST_FabricationPipework).");
                    col = col.OfCategoryId(cat.Id);
                }
            }

            string cls = J.S(a, "class", null);
            var els = (IEnumerable<Element>)col;
            // Compares the runtime class's short name exactly, so "Wall" matches and "wall" does
            // not.
            if (!string.IsNullOrEmpty(cls)) els = els.Where(e => e.GetType().Name == cls);
            // Instances with no category are dropped; when listing types, everything is kept.
            els = els.Where(e => e.Category != null || J.B(a, "types", false));   // drop the document cruft
            string match = J.S(a, "match", null);
            if (!string.IsNullOrEmpty(match))
            {
                string m = match.ToLowerInvariant();
                // The match text is searched case-insensitively in one string joined with "|".
                // That string holds the category, the element name, the type's family and type
                // names, and for fabrication parts the service and spool names.
                els = els.Where(e =>
                {
                    ElementType et = null;
                    // GetTypeId can throw on some elements; the type parts are then left out of
                    // the searched text.
                    try { et = doc.GetElement(e.GetTypeId()) as ElementType; } catch { }
                    return (SafeStr(() => e.Category.Name) + "|" + SafeStr(() => e.Name)
                        + "|" + (et != null ? SafeStr(() => et.FamilyName) + "|" + et.Name : "")
                        + (e is FabricationPart fp ? "|" + SafeStr(() => fp.ServiceName) + "|" + SafeStr(() => fp.SpoolName) : "")).ToLowerInvariant().Contains(m);
                });
            }
            // where: [{param, op, value}], any number — all must hold.
            foreach (var w in J.L(a, "where"))
            {
                // Each condition narrows the set again, so all conditions must hold. ToList runs
                // the collector and the filters so far at each step.
                var cond = J.O(w);
                string pn = J.S(cond, "param", ""), opn = J.S(cond, "op", "=");
                string val = J.S(cond, "value", "");
                els = els.Where(e => Test(e, pn, opn, val)).ToList();
            }
            // A filtered listing defaults to 200 rows per page.
            return Rows(els, a, 200);
        }

        // Some Fabrication elements throw when their ServiceName is read — keep going.
        static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }

        /// <summary>One parameter condition: name op value. Numbers compare as numbers, text as text.</summary>
        static bool Test(Element e, string pn, string op, string val)
        {
            // The parameter is looked up on the element first and then on its type. "shown" is the
            // display text from Look.Value, and it is null when the parameter is missing.
            Parameter p = null;
            try { p = e.LookupParameter(pn); if (p == null && e.Document.GetElement(e.GetTypeId()) is Element t) p = t.LookupParameter(pn); } catch { }
            string shown = p == null ? null : Look.Value(e.Document, p);
            switch (op)
            {
                case "empty":       return string.IsNullOrEmpty(shown);
                case "not_empty":   return !string.IsNullOrEmpty(shown);
                // With text comparison a missing parameter counts as "", so "=" with an empty
                // value matches elements that lack the parameter.
                case "!=":          return !string.Equals(shown ?? "", val, StringComparison.OrdinalIgnoreCase);
                case "contains":    return shown != null && shown.IndexOf(val, StringComparison.OrdinalIgnoreCase) >= 0;
                case "starts_with": return shown != null && shown.StartsWith(val, StringComparison.OrdinalIgnoreCase);
                case ">": case "<": case ">=": case "<=":
                {
                    // Numeric comparisons are false when the parameter is missing or the wanted
                    // value is not a number.
                    if (p == null || !double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double want)) return false;
                    // The stored value is used for double and integer parameters, so lengths
                    // compare in internal feet, not display units. Other parameters fall back to
                    // parsing the display text. For example, an integer parameter holding 7 under
                    // ">=" with "5" passes.
                    double have = p.StorageType == StorageType.Double ? p.AsDouble()
                                : p.StorageType == StorageType.Integer ? p.AsInteger()
                                : double.TryParse(shown, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
                    if (double.IsNaN(have)) return false;
                    return op == ">" ? have > want : op == "<" ? have < want : op == ">=" ? have >= want : have <= want;
                }
                // Any op not listed above is treated as equality.
                default: return string.Equals(shown ?? "", val, StringComparison.OrdinalIgnoreCase);   // "="
            }
        }

        static Reply GetView(UIDocument ui, Dictionary<string, object> a)
        {
            // Uses the active view unless a view is named. The third argument to Look.ViewJson is
            // true here, where Status passes false.
            var view = FindView(ui.Document, a, ui.Document.ActiveView);
            return new Reply { Json = Look.ViewJson(ui.Document, view, true) };
        }

        static Reply Snapshot(UIDocument ui, Dictionary<string, object> a)
        {
            var doc = ui.Document;
            var view = FindView(doc, a, doc.ActiveView);
            // Each snapshot gets its own temporary directory, so the PNG search below finds only
            // this export. The directory is removed in the finally block.
            string dir = Path.Combine(Path.GetTempPath(), "Halo-claude-snap-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                var o = new ImageExportOptions();
                // The active view exports only its visible region unless whole_view is set; any
                // other view is exported whole as a one-view set.
                if (view.Id == doc.ActiveView.Id && !J.B(a, "whole_view", false)) o.ExportRange = ExportRange.VisibleRegionOfCurrentView;
                else { o.ExportRange = ExportRange.SetOfViews; o.SetViewsAndSheets(new List<ElementId> { view.Id }); }
                // "view" is only a base name. Revit chooses the final file name, which is why the
                // directory is searched for a PNG afterwards.
                o.FilePath = Path.Combine(dir, "view");
                o.ZoomType = ZoomFitType.FitToPage;
                // Width in pixels is clamped to 400–4000, defaulting to 1600. For example, 100
                // becomes 400 and 9000 becomes 4000.
                o.PixelSize = (int)Math.Max(400, Math.Min(4000, J.D(a, "pixels", 1600)));
                o.FitDirection = FitDirectionType.Horizontal;
                o.HLRandWFViewsFileType = ImageFileType.PNG;
                o.ShadowViewsFileType = ImageFileType.PNG;
                o.ImageResolution = ImageResolution.DPI_150;
                doc.ExportImage(o);
                // Takes the first PNG found; if the export produced none, the error below is
                // raised.
                var file = Directory.GetFiles(dir, "*.png").FirstOrDefault();
                if (file == null) throw new LinkError("Revit didn't make a picture of '" + view.Name + "'.");
                var reply = new Reply { Image = Convert.ToBase64String(File.ReadAllBytes(file)) };
                reply.Json = "{\"view\":" + Look.Js(view.Name) + ",\"id\":" + view.Id + ",\"type\":" + Look.Js(view.ViewType.ToString())
                    + ",\"scale\":" + view.Scale + ",\"selected\":" + ui.Selection.GetElementIds().Count + "}";
                return reply;
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        static Reply Select(UIDocument ui, Dictionary<string, object> a)
        {
            var ids = Ids(ui.Document, a);
            // An empty id list clears the selection.
            ui.Selection.SetElementIds(ids);                       // purely UI — fine with "Look Only"
            // Zooming is on by default and is skipped when nothing resolved.
            if (J.B(a, "zoom", true) && ids.Count > 0) ui.ShowElements(ids);
            return new Reply { Json = "{\"selected\":" + ids.Count + "}" };
        }

        static Reply OpenView(UIDocument ui, Dictionary<string, object> a)
        {
            // No default view is passed, so a missing name or id yields null and the error below.
            var v = FindView(ui.Document, a, null);
            if (v == null) throw new LinkError("Say which view: 'view' (name) or 'view_id'.");
            // The switch is only requested and takes place after the call returns; the note in the
            // reply reflects this.
            ui.RequestViewChange(v);
            return new Reply { Json = "{\"opening\":" + Look.Js(v.Name) + ",\"id\":" + v.Id + ",\"note\":\"Revit switches views as soon as this call returns.\"}" };
        }

        static Reply Isolate(UIDocument ui, Dictionary<string, object> a)
        {
            // Always works on the active view. Any mode other than "reset" or "hide" isolates.
            var doc = ui.Document; View v = doc.ActiveView;
            string mode = J.S(a, "mode", "isolate");        // isolate | hide | reset — temporary only
            var ids = Ids(doc, a);
            Action go = () =>
            {
                if (mode == "reset") v.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                else if (mode == "hide") v.HideElementsTemporary(ids);
                else v.IsolateElementsTemporary(ids);
            };
            // The temporary mode is first applied without a transaction. If Revit refuses because
            // no transaction is open, the same action is repeated inside one.
            try { go(); }
            catch (Autodesk.Revit.Exceptions.ModificationOutsideTransactionException)
            {
                using (var t = new Transaction(doc, "Claude: temporary " + mode)) { t.Start(); go(); t.Commit(); }
            }
            return new Reply { Json = "{\"view\":" + Look.Js(v.Name) + ",\"mode\":" + Look.Js(mode) + ",\"elements\":" + ids.Count + "}" };
        }

        // ----- changes: one transaction, all-or-nothing ---------------------------

        /// <summary>
        /// Makes one change and commits it. Runs the work, commits, and if Revit objects
        /// (a parameter it won't take, a geometry failure) the whole thing is undone —
        /// Claude never leaves the model half-changed.
        /// </summary>
        public static Reply Change(Document doc, string title, Action<Reply> work)
        {
            // Refuses read-only documents, and documents that already have a transaction open,
            // before starting its own.
            if (doc.IsReadOnly) throw new LinkError("This model is read-only in Revit.");
            if (doc.IsModifiable) throw new LinkError("Revit is in the middle of another change; try again.");
            var reply = new Reply();
            var warn = new Failures();
            // Every undo-history title is made to begin with the same prefix.
            using (var t = new Transaction(doc, title.StartsWith("Claude") ? title : "Claude: " + title))
            {
                // The failure preprocessor is attached before Start, so it sees every message
                // raised during Commit. Clearing after rollback drops the collected failures when
                // the change is undone.
                var opts = t.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(warn);
                opts.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(opts);
                t.Start();
                // Any exception from the work rolls the transaction back and is rethrown
                // unchanged.
                try { work(reply); }
                catch { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); throw; }
                // Commit runs Revit's failure processing. When Failures asks for rollback, the
                // status is not Committed, and the collected error texts become the message.
                var status = t.Commit();
                if (status != TransactionStatus.Committed)
                    throw new LinkError("Revit undid the change: " + (warn.Errors.Count > 0 ? string.Join(" | ", warn.Errors) : status.ToString()));
            }
            // Warnings are copied only after a successful commit.
            reply.Warnings.AddRange(warn.Warnings);
            return reply;
        }

        /// <summary>Converts Revit's own complaints into something Claude can read, instead
        /// of a modal dialog nobody is there to click.</summary>
        sealed class Failures : IFailuresPreprocessor
        {
            /// <summary>
            /// Warnings are recorded and deleted so that no dialog appears. Any message that is not
            /// a warning is recorded as an error and makes the whole transaction roll back.
            /// </summary>
            public readonly List<string> Warnings = new List<string>();
            public readonly List<string> Errors = new List<string>();
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool fatal = false;
                foreach (var f in fa.GetFailureMessages())
                {
                    var text = f.GetDescriptionText();
                    if (f.GetSeverity() == FailureSeverity.Warning) { Warnings.Add(text); fa.DeleteWarning(f); }
                    else { Errors.Add(text); fatal = true; }
                }
                return fatal ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        static Reply SetParameters(Document doc, Dictionary<string, object> a)
        {
            // An empty or missing changes list is refused before any transaction starts.
            var changes = J.L(a, "changes");
            if (changes.Count == 0) throw new LinkError("Give 'changes': [{id, param, value}].");
            return Change(doc, J.S(a, "title", "Claude: set " + changes.Count + " parameter value(s)"), r =>
            {
                // Per-change problems are collected and skipped, so the other changes are still
                // committed. Only an error raised by Revit's failure processing undoes the whole
                // batch.
                int set = 0; var skipped = new List<string>();
                foreach (var c in changes)
                {
                    var ch = J.O(c);
                    Element e = null;
                    // Ids here must be integers; UniqueId strings are not accepted, unlike in Ids.
                    if (long.TryParse(J.S(ch, "id", ""), out var n)) e = doc.GetElement(Id(n));
                    string name = J.S(ch, "param", ""); string value = J.S(ch, "value", null);
                    if (e == null) { skipped.Add(J.S(ch, "id", "?") + ": no such element"); continue; }
                    var p = e.LookupParameter(name);
                    // The element's type is searched only when the change sets "type": true.
                    if (p == null && J.B(ch, "type", false) && doc.GetElement(e.GetTypeId()) is Element t) p = t.LookupParameter(name);
                    if (p == null) { skipped.Add(e.Id + ": no parameter '" + name + "'"); continue; }
                    if (p.IsReadOnly) { skipped.Add(e.Id + ": '" + name + "' is read-only"); continue; }
                    var why = SetValue(doc, p, value);
                    if (why == null) set++; else skipped.Add(e.Id + ": " + why);
                }
                // Reports how many values were set and the reason for each skip.
                r.Json = "{\"set\":" + set + ",\"skipped\":" + J.Write(skipped) + "}";
            });
        }

        /// <summary>Sets one parameter, from text (the same words the schedule shows).
        /// Returns why it couldn't, or null if it did.</summary>
        static string SetValue(Document doc, Parameter p, string val)
        {
            try
            {
                // The input text is read according to the parameter's storage type. Any exception
                // becomes the returned reason, so nothing escapes into the transaction.
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // A null value is written as an empty string.
                        return p.Set(val ?? "") ? null : "Revit refused the value";
                    case StorageType.Integer:
                        string lo = (val ?? "").Trim().ToLowerInvariant();
                        int n;
                        // "yes"/"true" and "no"/"false" map to 1 and 0 case-insensitively, so
                        // "Yes" sets 1; other text must parse as a whole number.
                        if (lo == "yes" || lo == "true") n = 1; else if (lo == "no" || lo == "false") n = 0;
                        else if (!int.TryParse(lo, out n)) return "'" + val + "' isn't a whole number";
                        return p.Set(n) ? null : "Revit refused the value";
                    case StorageType.Double:
                        // The display string carries its own units (3 ft 6 in, 45°…); plain
                        // numbers are taken as the model's own internal units.
                        if (p.SetValueString(val)) return null;
                        // Reached only when SetValueString rejected the text. The number is then
                        // parsed invariantly and stored as a raw internal value, so for a length
                        // "3.5" means 3.5 feet.
                        if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv))
                            return p.Set(dv) ? null : "Revit refused the value";
                        return "couldn't read '" + val + "' as a value";
                    case StorageType.ElementId:
                        // Only a numeric id is accepted.
                        if (long.TryParse(val, out var id)) return p.Set(Id(id)) ? null : "Revit refused the id";
                        return "give an element id for '" + p.Definition.Name + "'";
                }
            }
            catch (Exception ex) { return ex.Message; }
            // Reached by storage types not handled above.
            return "this kind of parameter can't be set";
        }

        static Color Hex(string s)
        {
            // A leading "#" and surrounding spaces are removed. For example, "#ff8000" gives red
            // 255, green 128 and blue 0. Text that is not hexadecimal makes Convert.ToByte throw a
            // FormatException rather than a LinkError.
            s = (s ?? "").Trim().TrimStart('#');
            if (s.Length != 6) throw new LinkError("Colours are #rrggbb, e.g. #f26a21.");
            return new Color(Convert.ToByte(s.Substring(0, 2), 16), Convert.ToByte(s.Substring(2, 2), 16), Convert.ToByte(s.Substring(4, 2), 16));
        }

        static Reply ColorElements(UIDocument ui, Dictionary<string, object> a)
        {
            var doc = ui.Document;
            View view = FindView(doc, a, doc.ActiveView);
            var ids = Ids(doc, a);
            // With clear set, an empty OverrideGraphicSettings is applied, which removes any
            // existing overrides for the listed elements in that view.
            bool clear = J.B(a, "clear", false);
            return Change(doc, J.S(a, "title", clear ? "Claude: clear colours" : "Claude: colour " + ids.Count + " element(s)"), r =>
            {
                var ogs = new OverrideGraphicSettings();
                if (!clear)
                {
                    var c = Hex(J.S(a, "color", null));
                    ogs.SetProjectionLineColor(c);
                    if (J.B(a, "surface", true))
                    {
                        // Surface colouring uses the first solid fill pattern found. If the
                        // document has none, only the projection lines are coloured.
                        var fill = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                            .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
                        if (fill != null) { ogs.SetSurfaceForegroundPatternId(fill.Id); ogs.SetSurfaceForegroundPatternColor(c); }
                    }
                    int tr = (int)J.D(a, "transparency", 0);
                    // Transparency is capped at 100, and zero or negative values leave it unset.
                    if (tr > 0) ogs.SetSurfaceTransparency(Math.Min(100, tr));
                    if (J.B(a, "halftone", false)) ogs.SetHalftone(true);
                }
                foreach (var id in ids) view.SetElementOverrides(id, ogs);
                r.Json = "{\"view\":" + Look.Js(view.Name) + ",\"elements\":" + ids.Count + "}";
            });
        }

        static Reply Create3D(UIDocument ui, Dictionary<string, object> a)
        {
            var doc = ui.Document; var ids = Ids(doc, a);
            // The default name carries the time of day, so repeated calls rarely collide.
            string name = J.S(a, "name", "Claude 3D " + DateTime.Now.ToString("HHmmss"));
            // The reference escapes the transaction so the view can be opened after Change has
            // committed.
            View3D made = null;   // assigned inside the transaction — opening a view can't live there
            var reply = Change(doc, "Claude: 3D view " + name, rr =>
            {
                var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                made = View3D.CreateIsometric(doc, vft.Id);
                // If the name is refused, for example because it is already taken, the time of day
                // is appended and the rename is tried again.
                try { made.Name = name; } catch { made.Name = name + " " + DateTime.Now.ToString("HHmmss"); }
                if (ids.Count > 0)
                {
                    BoundingBoxXYZ bb = null;
                    foreach (var id in ids)
                    {
                        // Bounding boxes are taken in model coordinates, and elements without one
                        // are skipped. The boxes are merged by taking the minimum and maximum on
                        // each axis. For example, (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,4) give
                        // (0,-1,0)-(3,1,4).
                        var b = doc.GetElement(id).get_BoundingBox(null);
                        if (b == null) continue;
                        if (bb == null) bb = new BoundingBoxXYZ { Min = b.Min, Max = b.Max };
                        else { bb.Min = new XYZ(Math.Min(bb.Min.X, b.Min.X), Math.Min(bb.Min.Y, b.Min.Y), Math.Min(bb.Min.Z, b.Min.Z));
                               bb.Max = new XYZ(Math.Max(bb.Max.X, b.Max.X), Math.Max(bb.Max.Y, b.Max.Y), Math.Max(bb.Max.Z, b.Max.Z)); }
                    }
                    if (bb != null)
                    {
                        // Padding is given in inches and defaults to 24, which is 2 feet added on
                        // every side of the box.
                        double pad = J.D(a, "padding_in", 24) / 12.0;
                        bb.Min -= new XYZ(pad, pad, pad); bb.Max += new XYZ(pad, pad, pad);
                        made.SetSectionBox(bb);
                    }
                }
                string tpl = J.S(a, "template", null);
                if (!string.IsNullOrEmpty(tpl))
                {
                    var t = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                            .FirstOrDefault(x => x.IsTemplate && string.Equals(x.Name, tpl, StringComparison.OrdinalIgnoreCase));
                    // A template that is not found only adds a warning; the new view is still
                    // kept.
                    if (t != null) made.ViewTemplateId = t.Id; else rr.Warnings.Add("No view template named '" + tpl + "'");
                }
                rr.Json = "{\"view\":" + Look.Js(made.Name) + ",\"id\":" + made.Id + "}";
            });
            // The view is opened by default, and only when it was actually created.
            if (made != null && J.B(a, "open", true)) ui.RequestViewChange(made);
            return reply;
        }
    }
}
