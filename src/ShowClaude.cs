using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SelreRel
{
    /// <summary>
    /// "Show Claude" — saves a fresh picture of the current view plus a full structured
    /// description of what's in it (model, view, the element(s) you have selected) to
    /// a folder named after the date and time and the view name under the snapshot root.
    /// That folder is what Claude reads, so someone who can't open a file can just ask
    /// Claude to look: no paths, no picking a model, nothing saved to find later.
    ///
    /// Each save writes a TIMESTAMPED folder, so snapshots accumulate and Claude can follow a
    /// model while it is being built instead of seeing only the latest moment. Nothing is
    /// overwritten and nothing is re-saved per change: this is a deliberate snapshot button.
    ///
    /// What gets saved is ALWAYS "the view in front of you and what is selected", never
    /// the whole model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ShowClaude : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            if (uidoc == null)
            {
                TaskDialog.Show("Anvil & Steel", "Open a model first.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // The folder name combines a seconds-resolution timestamp with the view name, so two
            // saves of the same view in the same second land in one folder and the second
            // overwrites the first's files.
            string folder = Path.Combine(Look.SnapshotRoot(),
                DateTime.Now.ToString("yyyy-MM-dd HHmmss") + " " + Look.Safe(view.Name));
            try
            {
                Directory.CreateDirectory(folder);

                // ── 1. The picture of the view ──
                string picture = "";
                // The picture has its own try so a failed export still leaves a snapshot.json,
                // with the error text in "picture" instead of a file name.
                try
                {
                    ImageExportOptions opt = new ImageExportOptions();
                    opt.ExportRange = ExportRange.CurrentView;
                    // ONE fixed base name for the export, so the folder ends up holding a
                    // single picture that the text can point at.
                    opt.FilePath = Path.Combine(folder, "view");
                    opt.ZoomType = ZoomFitType.FitToPage;
                    opt.PixelSize = 2400;                       // enough to read notes and lines
                    opt.FitDirection = FitDirectionType.Horizontal;
                    opt.HLRandWFViewsFileType = ImageFileType.PNG;
                    opt.ShadowViewsFileType = ImageFileType.PNG;
                    opt.ImageResolution = ImageResolution.DPI_150;
                    doc.ExportImage(opt);

                    // Revit gives the file its own final name (view-name + ".png"); find the
                    // newest PNG and standardize the name, so the text can point at view.png.
                    string made = Directory.GetFiles(folder, "*.png")
                        .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                    // Newest-by-write-time is the one just exported, since the folder was created
                    // empty for this save; if no PNG appeared, "picture" still says view.png.
                    if (made != null && Path.GetFileName(made) != "view.png")
                        File.Move(made, Path.Combine(folder, "view.png"));
                    picture = "view.png";
                }
                catch (Exception exView)
                {
                    picture = "couldn't save the picture: " + exView.Message;
                }

                // ── 2. The structured snapshot: view + selected element(s) ──
                ICollection<ElementId> selIds = uidoc.Selection.GetElementIds();

                // Quantify the view: a grouped category tally ("57 walls, 9 doors"), so
                // later versions can be compared with a number.
                var tally = new Dictionary<string, int>();
                try
                {
                    // Collecting with the view's id limits the count to elements visible in this
                    // view; type elements are skipped so only placed instances are tallied.
                    foreach (Element e in new FilteredElementCollector(doc, view.Id)
                                 .WhereElementIsNotElementType())
                    {
                        // Elements without a category can't be named in the tally, so they are
                        // left out rather than grouped under an empty key.
                        if (e.Category == null) continue;
                        string catName = e.Category.Name;
                        // A missing key starts at 1, an existing one goes up by one; two
                        // categories with the same display name share a single count.
                        tally[catName] = tally.TryGetValue(catName, out int count) ? count + 1 : 1;
                    }
                }
                catch { /* a counting glitch must not lose the snapshot */ }

                // The JSON is assembled by hand, so every string goes through Look.Js and commas
                // must stay between keys when fields are added.
                var sb = new System.Text.StringBuilder("{");
                sb.Append("\"saved\":").Append(Look.Js(DateTime.Now.ToString("s")));
                sb.Append(",\"model\":").Append(Look.Js(doc.Title));
                sb.Append(",\"path\":").Append(Look.Js(doc.PathName));
                sb.Append(",\"revit\":").Append(Look.Js(data.Application.Application.VersionNumber));
                sb.Append(",\"user\":").Append(Look.Js(data.Application.Application.Username));
                sb.Append(",\"picture\":").Append(Look.Js(picture));
                sb.Append(",\"view\":").Append(Look.ViewJson(doc, view, true));
                // Only the 80 largest categories are written, largest first, so a busy view keeps
                // the file bounded; the remainder is dropped silently.
                sb.Append(",\"in_view\":{")
                  .Append(string.Join(",", tally.OrderByDescending(kv => kv.Value).Take(80)
                      .Select(kv => $"{Look.Js(kv.Key)}:{kv.Value}")))
                  .Append("}");
                // selected_count is the true selection size, while the list below stops at 300, so
                // the two can differ on large selections.
                sb.Append(",\"selected_count\":").Append(selIds.Count);
                sb.Append(",\"selected\":[");
                sb.Append(string.Join(",", selIds.Take(300).Select(id =>
                {
                    Element e = doc.GetElement(id);
                    // An id that no longer resolves to an element is written as JSON null, keeping
                    // the array the same length as the ids taken.
                    return e == null ? "null" : Look.ElementJson(doc, e);
                })));
                sb.Append("]}");
                File.WriteAllText(Path.Combine(folder, "snapshot.json"), sb.ToString(),
                    new System.Text.UTF8Encoding(false));

                TaskDialog td = new TaskDialog("Anvil & Steel");
                td.MainInstruction = "Saved for Claude";
                td.MainContent =
                    "The view" + (selIds.Count > 0 ? " and the " + selIds.Count + " selected element" + (selIds.Count == 1 ? "" : "s") : "") +
                    " are saved in:\n" + folder +
                    "\n\nTell Claude to look at your latest Revit snapshot.";
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open the folder");
                td.CommonButtons = TaskDialogCommonButtons.Close;
                if (td.Show() == TaskDialogResult.CommandLink1)
                {
                    // The path is quoted because the view name and timestamp contain spaces; a
                    // failure to open Explorer is ignored since the save already succeeded.
                    try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); }
                    catch { }
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows this message to the user when the command returns Failed.
                message = "Anvil & Steel couldn't save the snapshot: " + ex.Message;
                return Result.Failed;
            }
        }
    }
}
