/*
 * Revit external commands for the spool names of fabrication parts and for colouring the parts in
 * a view, plus a toggle, an about dialog and a row type for a list of systems. The commands share
 * static state held on SpoolUi: the set of coloured view keys, the last spool name, the Last label
 * and the StayOn flag. What a command does therefore depends on what earlier commands left there.
 * SpoolColors and AddToLastSpool change the model inside a manual transaction, while the read-only
 * commands change only the selection, a setting or a dialog. Spool names are compared after
 * trimming, and a part whose SpoolName read throws counts as not matching.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using WinForms = System.Windows.Forms;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;

namespace SelreRel
{
    [Transaction(TransactionMode.Manual)]
    public class SpoolColors : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var ui = data.Application.ActiveUIDocument;
            if (ui == null) return Result.Cancelled;
            var doc = ui.Document;
            var view = doc.ActiveView;
            if (view == null || view.IsTemplate) return Result.Cancelled;
            var key = SpoolUi.ViewKey(view);

            var parts = new FilteredElementCollector(doc, view.Id).OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>().ToList();
            // Colouring turns on only when the view key isn't recorded and no part in the view
            // passes IsOurs. Either sign counts as already coloured, so the command clears the
            // colours instead of painting them again.
            bool on = !(SpoolUi.ColoredViews.Contains(key) || parts.Any(p => SpoolUi.IsOurs(view, p)));

            using (var t = new Transaction(doc, on ? "B & W: spool colours on" : "B & W: spool colours off"))
            {
                t.Start();
                try
                {
                    if (on) SpoolUi.Paint(doc, view, parts);
                    else foreach (var p in parts) SpoolUi.Unpaint(view, p);
                }
                catch (Exception ex)
                {
                    // Any exception rolls back all the painting or unpainting done so far. The
                    // early return skips the key-set update below, so the recorded state stays as
                    // it was.
                    t.RollBack();
                    TaskDialog.Show("Brightwater Works", "Couldn't change the colours in this view: " + ex.Message
                        + (view.ViewTemplateId != ElementId.InvalidElementId
                            ? "\n\nThis view uses a view template; colours by element may be locked by it."
                            : ""));
                    return Result.Failed;
                }
                t.Commit();
            }

            // The key set changes only after a successful commit, so it follows the committed
            // colours of the view.
            if (on) SpoolUi.ColoredViews.Add(key); else SpoolUi.ColoredViews.Remove(key);
            SpoolUi.ShowState(view);
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class AddToLastSpool : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var ui = data.Application.ActiveUIDocument;
            if (ui == null) return Result.Cancelled;
            var doc = ui.Document;

            string name = SpoolUi.LastSpool;
            if (string.IsNullOrEmpty(name))
            {
                TaskDialog.Show("Brightwater Works", "Assign a spool first. Add to Last puts parts in the spool you assigned last.");
                return Result.Cancelled;
            }
            var picked = SpoolUi.Selected(ui);
            if (picked.Count == 0)
            {
                TaskDialog.Show("Brightwater Works", "Select the parts to add to " + name + " first.");
                return Result.Cancelled;
            }

            // Parts are renamed one at a time, so a part that throws is counted in failed and the
            // loop moves on to the rest.
            int failed = 0;
            using (var t = new Transaction(doc, "B & W: add to spool " + name))
            {
                t.Start();
                foreach (var p in picked)
                {
                    try { p.SpoolName = name; }
                    catch { failed++; }
                }
                var view = doc.ActiveView;
                // Added parts are painted only when the active view is recorded as coloured, so
                // they match the parts already shown there.
                if (view != null && SpoolUi.ColoredViews.Contains(SpoolUi.ViewKey(view))) SpoolUi.Paint(doc, view, picked);
                // A commit that doesn't succeed returns Failed before the failure count is
                // reported.
                if (t.Commit() != TransactionStatus.Committed) return Result.Failed;
            }
            if (failed > 0)
                TaskDialog.Show("Brightwater Works", failed + " of the selected parts couldn't take a spool name (are they checked out to someone else?)");

            // The count covers every fabrication part in the document, not just those in the view.
            // For example, 3 parts already in the spool plus 2 added shows "name  (5 parts)".
            int count = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>().Count(p => { try { return (p.SpoolName ?? "").Trim() == name; } catch { return false; } });
            try { if (SpoolUi.Last != null) SpoolUi.Last.Value = name + "  (" + count + " parts)"; } catch { }
            // The selection is cleared so the next parts can be picked, and any error from this is
            // ignored.
            try { ui.Selection.SetElementIds(new List<ElementId>()); } catch { }
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class SelectSpool : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var ui = data.Application.ActiveUIDocument;
            if (ui == null) return Result.Cancelled;
            var doc = ui.Document;

            // Distinct trimmed spool names of the picked parts, with blank names dropped.
            var names = new HashSet<string>(SpoolUi.Selected(ui)
                .Select(p => { try { return (p.SpoolName ?? "").Trim(); } catch { return ""; } })
                .Where(x => x != ""));
            // The last spool is used only when none of the picked parts has a spool name.
            if (names.Count == 0 && !string.IsNullOrEmpty(SpoolUi.LastSpool)) names.Add(SpoolUi.LastSpool);
            if (names.Count == 0)
            {
                TaskDialog.Show("Brightwater Works", "Select a part that's in a spool first.");
                return Result.Cancelled;
            }

            var ids = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>()
                .Where(p => { try { return names.Contains((p.SpoolName ?? "").Trim()); } catch { return false; } })
                .Select(p => p.Id).ToList();
            ui.Selection.SetElementIds(ids);
            // The label is set only for a single name, because with several names the count would
            // mix spools.
            try { if (SpoolUi.Last != null && names.Count == 1) SpoolUi.Last.Value = names.First() + "  (" + ids.Count + " parts)"; }
            catch { }
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class StayOnHalo : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The flag is saved as "1" or "0" under the key "stay", and the tab is brought forward
            // only when it is switched on.
            SpoolUi.StayOn = !SpoolUi.StayOn;
            SpoolUi.WriteSetting("stay", SpoolUi.StayOn ? "1" : "0");
            SpoolUi.ShowStay();
            if (SpoolUi.StayOn) SpoolUi.ActivateTab();
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class AboutHalo : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var td = new TaskDialog("Brightwater Works");
            // ToString(3) keeps the first three version parts, for example 2.4.1 out of 2.4.1.0.
            td.MainInstruction = "Brightwater Works for Revit " + typeof(SpoolUi).Assembly.GetName().Version.ToString(3);
            td.MainContent = "Spools: Assign Spool (next number for the prefix), Unassign, Add to Last, Select Spool.\n"
                + "View: Spool Colors on/off; System Colors gives each MEP system and fabrication service its colour.\n"
                + "B & W: Stay on B & W keeps this tab in front while you select; Show Claude saves the view and selection for Claude; Claude Look Only / Can Edit says whether Claude desktop may change the model.\n\n"
                + "Brightwater Works keeps this add-in up to date when it updates.";
            td.Show();
            return Result.Succeeded;
        }
    }

    public class SysRow
    {
        /// <summary>
        /// Shown returns New when it is set and Current otherwise. KindLabel treats any Kind other
        /// than "Fabrication" or "Piping" as a duct system. TypeId stays InvalidElementId until it
        /// is assigned.
        /// </summary>
        public string Kind, Name; public int Parts; public string Current, New;
        public string Shown { get { return New ?? Current; } }
        public string KindLabel { get { return Kind == "Fabrication" ? "Fabrication service" : Kind == "Piping" ? "Piping system" : "Duct system"; } }
        public ElementId TypeId = ElementId.InvalidElementId;
    }
}
