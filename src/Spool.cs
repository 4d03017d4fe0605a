using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace SelreRel
{
    // The shop can't read a spool's name in Revit (fabrication parts come in as coded "spools" instead
    // of named ones), so the add-in gets a tab of its own for the job that's done here.
    public static class SpoolUi
    {
        public static TextBox Prefix;
        public static ComboBox Area;
        public static TextBox Last;
        public static PushButton Colors, Stay;
        public static bool StayOn;
        public static string LastSpool;
        static bool _wantTab;
        static string _asm;
        public const string Tab = "K & O";

        public static void Build(UIControlledApplication app, string assembly)
        {
            _asm = assembly;
            // Creating a tab that already exists throws, and that is ignored so the panels still
            // go onto it.
            try { app.CreateRibbonTab(Tab); } catch { }                 // already made by another add-in, fine

            // ---- Spools ----
            var panel = app.CreateRibbonPanel(Tab, "Spools");
            var prefix = new TextBoxData("HaloSpoolPrefix") { ToolTip = "What comes before the spool number, e.g. WNH-01-C. Leave it empty and Kestrel & Oak uses service-level-area from the selection." };
            var area   = new ComboBoxData("HaloSpoolArea")  { ToolTip = "The area Kestrel & Oak puts in the suggested prefix" };
            var last   = new TextBoxData("HaloSpoolLast")   { ToolTip = "The spool Kestrel & Oak assigned last. Add to last puts more parts in it." };
            var stack = panel.AddStackedItems(prefix, area, last);
            Prefix = stack[0] as TextBox;
            Area = stack[1] as ComboBox;
            Last = stack[2] as TextBox;
            Prefix.PromptText = "Prefix (e.g. WNH-01-C)";
            Prefix.Width = 170;
            Prefix.SelectTextOnFocus = true;
            Last.PromptText = "Last spool assigned";
            Last.Width = 170;
            Last.Enabled = false;

            foreach (string letter in new[] { "No area", "A", "B", "C", "D", "E", "F", "G", "H" })
            {
                // Spaces are removed from the member id, so "No area" becomes "HaloAreaNoarea".
                // The label keeps the space.
                var item = new ComboBoxMemberData("HaloArea" + letter.Replace(" ", ""), letter == "No area" ? letter : "Area " + letter);
                Area.AddItem(item);
            }

            panel.AddSeparator();
            panel.AddItem(Button("HaloSpoolAssign", "Assign\nSpool", "SelreRel.AssignSpool", "assign",   "Put the selected fabrication parts in a new spool.", "The spool gets the next number for the prefix, e.g. WNH-01-C → WNH-01-C-14. With no prefix, Kestrel & Oak uses service-level-area from the selection and the Area box. Parts already in a spool are moved after you confirm."));
            panel.AddStackedItems(
                Button("HaloSpoolClear", "Unassign", "SelreRel.UnassignSpool", "unassign", "Take the selected parts out of their spool.", null),
                Button("HaloSpoolAddLast", "Add to Last", "SelreRel.AddToLastSpool", "addlast", "Put the selected parts in the spool you assigned last (shown above).", "For the piece you missed: select it and click here, no new number."),
                Button("HaloSpoolSelect", "Select Spool", "SelreRel.SelectSpool", "select", "Select every part in the selected parts' spool(s).", "Handy to check a spool before you move on."));

            // ---- View ----
            var viewPanel = app.CreateRibbonPanel(Tab, "View");
            Colors = viewPanel.AddItem(Button("HaloSpoolColors", "Spool\nColors", "SelreRel.SpoolColors", "colors_off", "Show each spool in its own colour in this view.", "Click again for the service colours (installation drawings). Only Kestrel & Oak's colours are cleared, so other overrides stay.")) as PushButton;
            viewPanel.AddItem(Button("HaloSystemColors", "System\nColors", "SelreRel.SystemColors", "syscolors", "Give each piping system, duct system and fabrication service drawn in this model its own colour.", "Piping and duct systems get a \"Halo - …\" material and line colour; fabrication services get a view filter in this view (or its view template). Save the colours as the company standard (OneDrive › Halo Software) and load them into any model. One step in Undo."));

            // ---- K & O ----
            var tabPanel = app.CreateRibbonPanel(Tab, Tab);
            // A missing file or key reads as "", which isn't "1", so Stay starts off.
            StayOn = (ReadSetting("stay") ?? "0") == "1";
            Stay = tabPanel.AddItem(Button("HaloStay", "Stay on\nK & O", "SelreRel.StayOnHalo", StayOn ? "stay_on" : "stay_off",
                "Keep the K & O tab open while you select.",
                "Revit normally jumps to Modify | Fabrication Pipework each time you select. With this on, the K & O tab comes back to the front so you can keep assigning spools. Click again to turn it off.")) as PushButton;
            tabPanel.AddItem(Button("HaloShowClaude", "Show\nClaude", "SelreRel.ShowClaude", "claude",
                "Save what you're looking at for Claude: a picture of the view, its settings and filters, and the selected elements.",
                "Saved to OneDrive › Halo Software › Claude › Snapshots. Nothing in the model changes."));
            Link.EditButton = tabPanel.AddItem(Button("HaloClaudeEdit", "Claude\nLook Only", "SelreRel.ClaudeEdit", "claude_edit_off",
                "Whether Claude desktop on this PC may change this model.",
                "Look Only: Claude can see views, elements and pictures, select and zoom. Can Edit: Claude can also change the model; each change is one step in Undo named \"Claude: …\". Claude never saves, syncs or closes models.")) as PushButton;
            Link.ShowEdit();
            tabPanel.AddItem(Button("HaloAbout", "About", "SelreRel.AboutHalo", "about", "The Kestrel & Oak add-in: version and what's on this tab."));

            ShowStay();
            // Stay on K & O: note what the user asked for on every selection change, then bring the tab
            // back at the next idle moment (switching tabs inside an event handler doesn't reliably stick)
            app.SelectionChanged += (s, e) => { if (StayOn) _wantTab = true; };
            // The flag is cleared before switching, so one selection change brings the tab forward
            // once.
            app.Idling += (s, e) => { if (_wantTab) { _wantTab = false; ActivateTab(); } };
        }

        static PushButtonData Button(string id, string text, string cls, string icon, string tip, string more = null)
        {
            var d = new PushButtonData(id, text, _asm, cls) { ToolTip = tip };
            if (!string.IsNullOrEmpty(more)) d.LongDescription = more;
            SetImage(d, "LargeImage", icon + "32");
            SetImage(d, "Image", icon + "16");
            return d;
        }

        // DLLs go round to different machines, so the pictures are drawn into the file (32px and 16px
        // PNGs, the two sizes Revit's ribbon uses), not separate image files, and a missing picture
        // shows the blank icon rather than throwing
        public static object Image(string name)
        {
            try
            {
                // Embedded icons are looked up as "Halo.icons.<name>.png", for example
                // "Halo.icons.assign32.png".
                var stream = typeof(SpoolUi).Assembly.GetManifestResourceStream("Halo.icons." + name + ".png");
                if (stream == null) { IconLog("icon " + name + " isn't in the DLL"); return null; }
                // WPF is absent from this assembly's references list, and what the host loads it under
                // isn't something to guess at, so the BitmapImage comes loose from whichever copy is to hand
                Type bi = Wpf("System.Windows.Media.Imaging.BitmapImage");
                Type boc = Wpf("System.Windows.Media.Imaging.BitmapCacheOption");
                if (bi == null) { IconLog("WPF BitmapImage type not found"); return null; }
                object img = Activator.CreateInstance(bi);
                bi.GetMethod("BeginInit").Invoke(img, null);
                bi.GetProperty("StreamSource").SetValue(img, stream, null);
                // OnLoad makes EndInit read the whole stream now, so the image doesn't depend on
                // the stream afterwards.
                if (boc != null) bi.GetProperty("CacheOption").SetValue(img, Enum.Parse(boc, "OnLoad"), null);
                bi.GetMethod("EndInit").Invoke(img, null);
                MethodInfo freeze = bi.GetMethod("Freeze", Type.EmptyTypes);
                // A frozen bitmap can be used from threads other than the one that made it.
                if (freeze != null) freeze.Invoke(img, null);
                return img;
            }
            catch (Exception ex) { IconLog(name + ": " + ex.GetType().Name + ": " + ex.Message); return null; }
        }

        static readonly Dictionary<string, Type> _wpf = new Dictionary<string, Type>();
        static Type Wpf(string full)
        {
            Type t;
            if (_wpf.TryGetValue(full, out t)) return t;
            // already loaded under whatever name the host uses?
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = a.GetType(full, false); } catch { t = null; }
                if (t != null) break;
            }
            // else load it by name, the simple name first, then the full one
            if (t == null)
                foreach (string n in new[] { "PresentationCore",
                    "PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" })
                {
                    try { t = Assembly.Load(n).GetType(full, false); } catch { }
                    if (t != null) break;
                }
            // A type that wasn't found is cached as null too, so later icons don't search again.
            _wpf[full] = t;
            return t;
        }

        static bool _iconLogged;
        static void IconLog(string why)
        {
            // Only the first problem is written, and it overwrites any earlier icons-error.txt.
            if (_iconLogged) return;
            _iconLogged = true;
            try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(_asm) ?? "", "icons-error.txt"), DateTime.Now + "  " + why); } catch { }
        }

        static void SetImage(object target, string prop, string name)
        {
            try
            {
                var img = Image(name);
                var p = target.GetType().GetProperty(prop);
                if (img != null && p != null) p.SetValue(target, img, null);
                else if (p == null) IconLog(target.GetType().Name + " has no " + prop);
            }
            catch (Exception ex) { IconLog("set " + prop + " " + name + ": " + ex.GetType().Name + ": " + (ex.InnerException ?? ex).Message); }
        }

        // bring the K & O tab to the front (Revit's ribbon API has no public way to do it)
        public static void ActivateTab()
        {
            try
            {
                var cm = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows");
                var ribbon = cm == null ? null : cm.GetProperty("Ribbon").GetValue(null, null);
                if (ribbon == null) return;
                var tabs = ribbon.GetType().GetProperty("Tabs").GetValue(ribbon, null) as IEnumerable;
                if (tabs == null) return;
                foreach (object tab in tabs)
                {
                    var id = tab.GetType().GetProperty("Id");
                    var title = tab.GetType().GetProperty("Title");
                    string tid = id == null ? "" : id.GetValue(tab, null) as string ?? "";
                    string ttl = title == null ? "" : title.GetValue(tab, null) as string ?? "";
                    // The tab is matched by Id or by Title, since either may carry the tab name.
                    if (tid == Tab || ttl == Tab)
                    {
                        var active = tab.GetType().GetProperty("IsActive");
                        // IsActive is set only when the tab isn't already in front.
                        if (active != null && !(bool)active.GetValue(tab, null)) active.SetValue(tab, true, null);
                        break;
                    }
                }
            }
            catch { }
        }

        public static void ShowStay()
        {
            if (Stay == null) return;
            try
            {
                Stay.ItemText = StayOn ? "Stay on\nK & O (on)" : "Stay on\nK & O";
                SetImage(Stay, "LargeImage", StayOn ? "stay_on32" : "stay_off32");
                SetImage(Stay, "Image", StayOn ? "stay_on16" : "stay_off16");
            }
            catch { }
        }

        // the add-in's settings file, kept beside the DLL
        static string SettingsPath() { return Path.Combine(Path.GetDirectoryName(_asm) ?? "", "settings.txt"); }

        public static string ReadSetting(string key)
        {
            try
            {
                // The first line starting with "key=" wins, and the value is trimmed.
                foreach (string raw in File.ReadAllLines(SettingsPath()))
                    if (raw.StartsWith(key + "="))
                        return raw.Substring(key.Length + 1).Trim();
            }
            catch { }
            return "";
        }

        public static void WriteSetting(string key, string val)
        {
            try
            {
                var lines = new List<string>();
                // Any existing lines for this key are removed, so the key appears once, at the
                // end. An unreadable file starts an empty list.
                try { lines = File.ReadAllLines(SettingsPath()).Where(l => !l.StartsWith(key + "=")).ToList(); } catch { }
                lines.Add(key + "=" + val);
                // Nothing is written when the DLL's folder doesn't exist.
                if (Directory.Exists(Path.GetDirectoryName(SettingsPath())))
                    File.WriteAllLines(SettingsPath(), lines);
            }
            catch { }
        }

        // which letter the Area box has picked ("Area A" → "A", "No area" → "")
        public static string AreaLetter()
        {
            try
            {
                string t = Area != null && Area.Current != null ? Area.Current.ItemText : "";
                // "Area " is five characters, so "Area C" → "C". "No area", or nothing picked,
                // gives "".
                return t.StartsWith("Area ") ? t.Substring(5) : "";
            }
            catch { return ""; }
        }

        public static List<FabricationPart> Selected(UIDocument ui)
        {
            // Anything selected that isn't a fabrication part is ignored.
            return ui.Selection.GetElementIds().Select(id => ui.Document.GetElement(id)).OfType<FabricationPart>().ToList();
        }

        // level digits for the spool suffix (level 01 → "01"; LEVEL 1 → "01"; no number → first 3 letters of the name)
        public static string LevelToken(Document doc, FabricationPart p)
        {
            string name = "";
            try { Element lvl = doc.GetElement(p.LevelId); name = lvl == null ? "" : lvl.Name; } catch { }
            Match m = Regex.Match(name, @"\d+");
            // Only the first run of digits counts, and a single digit gets a leading zero: "Level
            // 1" → "01", "Level 12" → "12", "L2 Mezz 3" → "02".
            if (m.Success) return m.Value.Length == 1 ? "0" + m.Value : m.Value;
            // With no digits the name is upper-cased and stripped to letters and digits, so "Roof"
            // → "ROO". A level with no usable characters gives "", and Suggest leaves it out.
            name = Regex.Replace(name.ToUpperInvariant(), @"[^A-Z0-9]", "");
            return name.Length > 3 ? name.Substring(0, 3) : name;
        }

        // a prefix for a selection so the shop still ends up with service-level-area spool names
        // when the person leaves the box empty: the service named by the parts themselves
        // (hangers left out), the level it's on, and the Area box
        public static string Suggest(Document doc, List<FabricationPart> parts)
        {
            var serviceOf = parts
                .Where(p => { try { return !p.IsAHanger(); } catch { return true; } })
                .Select(p => { try { return (p.ServiceAbbreviation ?? "").Trim(); } catch { return ""; } })
                .Where(s => s != "")
                .Distinct().ToList();
            // a mix of services means a combo rack
            string service = serviceOf.Count == 1 ? serviceOf[0] : (serviceOf.Count > 1 ? "COMBO-RACK" : "SPOOL");
            // one level per spool is what the shop produces; use the first level found
            string level = parts.Select(p => LevelToken(doc, p)).FirstOrDefault(x => x != "") ?? "";
            string area = AreaLetter();
            // Empty parts are dropped, so there are never doubled or trailing dashes. For example,
            // "CHW", "01" and no area give "CHW-01".
            return string.Join("-", new[] { service, level, area }.Where(x => x != ""));
        }

        // the spool's own number: one more than the highest number already used with this prefix,
        // read from the spools on the model (SpoolName), so deleting a spool doesn't hand its
        // number to the next one out
        public static int NextNumber(Document doc, string prefix)
        {
            // The prefix is escaped and the pattern is anchored at both ends. "WNH-01-C" matches
            // "WNH-01-C-14" but not "WNH-01-C-14-2" or "WNH-01-CX-3", and case is ignored.
            var rx = new Regex("^" + Regex.Escape(prefix) + @"-(\d+)$", RegexOptions.IgnoreCase);
            int max = 0;
            foreach (var p in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
            {
                string name = "";
                try { name = (p.SpoolName ?? "").Trim(); } catch { }
                var m = rx.Match(name);
                int n;
                // A number too large for int fails TryParse and is skipped, not counted as the
                // highest.
                if (m.Success && int.TryParse(m.Groups[1].Value, out n) && n > max) max = n;
            }
            // When no part in the model uses this prefix yet, the first spool is number 1.
            return max + 1;
        }

        // 16 colours that read against each other. Each spool gets one by hashing its name, so the
        // same spool is the same colour on every PC.
        static readonly byte[][] Palette = {
            new byte[]{31,119,180}, new byte[]{255,127,14}, new byte[]{44,160,44}, new byte[]{214,39,40},
            new byte[]{148,103,189}, new byte[]{140,86,75}, new byte[]{227,119,194}, new byte[]{23,190,207},
            new byte[]{188,189,34}, new byte[]{0,92,175}, new byte[]{255,187,0}, new byte[]{0,150,110},
            new byte[]{200,70,120}, new byte[]{90,90,200}, new byte[]{170,110,40}, new byte[]{60,170,220}
        };

        public static Color ColorFor(string spool)
        {
            // simple stable string hash
            unchecked
            {
                int hash = 17;
                // Inside unchecked the multiply wraps on overflow instead of throwing, so long
                // spool names still hash. A null name hashes as the empty string, which always
                // lands on the same colour.
                foreach (char ch in spool ?? "") hash = hash * 31 + ch;
                // The cast to uint turns a hash that has wrapped negative into a non-negative
                // index. For example, "AB" gives 17*31+65 = 592, then 592*31+66 = 18418, and 18418
                // % 16 = 2, so it takes the third palette entry.
                byte[] c = Palette[(uint)hash % Palette.Length];
                return new Color(c[0], c[1], c[2]);
            }
        }

        public static ElementId Solid(Document doc)
        {
            var fp = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                     .FirstOrDefault(x => { try { return x.GetFillPattern().IsSolidFill; } catch { return false; } });
            return fp == null ? ElementId.InvalidElementId : fp.Id;
        }

        // colour each part by its spool in this view; parts without a spool lose this add-in's colour
        public static void Paint(Document doc, View view, IEnumerable<FabricationPart> parts)
        {
            ElementId solid = Solid(doc);
            foreach (var p in parts)
            {
                string name = "";
                try { name = (p.SpoolName ?? "").Trim(); } catch { }
                // Parts with no spool name lose this add-in's colour rather than keeping one from
                // an earlier spool.
                if (name == "") { Unpaint(view, p); continue; }
                var c = ColorFor(name);
                // The part's other overrides (halftone, line weight, transparency) are kept.
                var g = view.GetElementOverrides(p.Id);
                g.SetProjectionLineColor(c);
                g.SetSurfaceForegroundPatternColor(c);
                // When the model has no solid fill pattern, only the colours are set and the
                // surface pattern stays as it was.
                if (solid != ElementId.InvalidElementId) g.SetSurfaceForegroundPatternId(solid);
                try { view.SetElementOverrides(p.Id, g); } catch { }
            }
        }

        // whether the part's surface colour in this view is one of the palette's
        public static bool IsOurs(View view, FabricationPart p)
        {
            try
            {
                // A part counts as coloured here when its surface colour equals any palette entry.
                // A user's own override in one of those exact colours is treated the same way.
                Color c = view.GetElementOverrides(p.Id).SurfaceForegroundPatternColor;
                if (c == null || !c.IsValid) return false;
                foreach (var e in Palette)
                    if (c.Red == e[0] && c.Green == e[1] && c.Blue == e[2]) return true;
            }
            catch { }
            return false;
        }

        // take this add-in's colour off one part; other overrides are left alone
        public static void Unpaint(View view, FabricationPart p)
        {
            if (IsOurs(view, p))
                try
                {
                    var g = view.GetElementOverrides(p.Id);
                    g.SetProjectionLineColor(Color.InvalidColorValue); g.SetSurfaceForegroundPatternColor(Color.InvalidColorValue);
                    g.SetSurfaceForegroundPatternId(ElementId.InvalidElementId);
                    view.SetElementOverrides(p.Id, g);
                }
                catch { }
        }

        // the views where spool colours are on (per Revit session), so the toggle button reads "(on)"
        public static readonly HashSet<string> ColoredViews = new HashSet<string>();
        /// <summary>
        /// The document title is part of the key because element ids repeat across models open in
        /// one session.
        /// </summary>
        public static string ViewKey(View v) { return v.Document.Title + "|" + v.Id; }
        public static void ShowState(View v)
        {
            if (Colors == null) return;
            bool on = v != null && ColoredViews.Contains(ViewKey(v));
            try { Colors.ItemText = on ? "Spool\nColors (on)" : "Spool\nColors"; } catch { }
            SetImage(Colors, "LargeImage", on ? "colors_on32" : "colors_off32");
            SetImage(Colors, "Image", on ? "colors_on16" : "colors_off16");
        }
    }

    // ======================================================================
    // Spools
    // ======================================================================
    [Transaction(TransactionMode.Manual)]
    public class AssignSpool : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument ui = data.Application.ActiveUIDocument;
            if (ui == null) return Result.Cancelled;
            Document doc = ui.Document;

            var parts = SpoolUi.Selected(ui);
            if (parts.Count == 0)
            {
                TaskDialog.Show("Kestrel & Oak", "Select the fabrication parts for the spool first.");
                return Result.Cancelled;
            }

            // the person's own prefix wins; empty means "suggest it from the selection"
            string typed = SpoolUi.Prefix == null ? "" : (SpoolUi.Prefix.Value as string ?? "");
            // A trailing dash is cut off so "WNH-01-C-" doesn't become "WNH-01-C--14".
            string prefix = typed.Trim().TrimEnd('-');
            if (prefix == "") prefix = SpoolUi.Suggest(doc, parts);
            // The number is read before any part is renamed, so the selection's own old spool
            // names count toward the highest number.
            string spool = prefix + "-" + SpoolUi.NextNumber(doc, prefix);

            // moving a spool's number onto other parts leaves the old spool behind with a gap in it;
            // the shop decides whether that's what they want, so show what's in the way first
            var taken = parts.Select(p => { try { return (p.SpoolName ?? "").Trim(); } catch { return ""; } })
                             .Where(s => s != "").Distinct().ToList();
            if (taken.Count > 0)
            {
                var td = new TaskDialog("Kestrel & Oak");
                td.MainInstruction = "Some of these parts are already in a spool";
                // At most six spool names are listed, and an ellipsis marks any more.
                td.MainContent = string.Join(", ", taken.Take(6)) + (taken.Count > 6 ? " …" : "") + "\n\nMove them into " + spool + "?";
                td.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                if (td.Show() != TaskDialogResult.Yes) return Result.Cancelled;
            }

            using (var t = new Transaction(doc, "K & O: assign spool " + spool))
            {
                t.Start();
                int locked = 0;
                foreach (var p in parts)
                {
                    // A part that refuses the name is counted and skipped. The rest are still
                    // renamed and the transaction still commits.
                    try { p.SpoolName = spool; }
                    catch { locked++; }
                }
                View view = doc.ActiveView;
                // Parts are repainted only when spool colours are on for this view, keyed the same
                // way the toggle keys it.
                if (view != null && SpoolUi.ColoredViews.Contains(SpoolUi.ViewKey(view))) SpoolUi.Paint(doc, view, parts);
                // A part borrowed by someone else makes Revit undo the whole change at commit.
                if (t.Commit() != TransactionStatus.Committed) return Result.Failed;
                if (locked > 0)
                    TaskDialog.Show("Kestrel & Oak", locked + " of the selected parts couldn't take a spool name (are they checked out to someone else?)");
            }

            // Add to Last uses this value. It is kept only for the session and isn't saved to
            // settings.
            SpoolUi.LastSpool = spool;
            try { if (SpoolUi.Last != null) SpoolUi.Last.Value = spool + "  (" + parts.Count + " parts)"; } catch { }
            // the next click starts a fresh spool rather than re-selecting the same parts
            try { ui.Selection.SetElementIds(new List<ElementId>()); } catch { }
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class UnassignSpool : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument ui = data.Application.ActiveUIDocument;
            if (ui == null) return Result.Cancelled;
            Document doc = ui.Document;

            var parts = SpoolUi.Selected(ui);
            if (parts.Count == 0)
            {
                TaskDialog.Show("Kestrel & Oak", "Select the parts to take out of their spool first.");
                return Result.Cancelled;
            }

            using (var t = new Transaction(doc, "K & O: unassign spool"))
            {
                t.Start();
                View view = doc.ActiveView;
                foreach (var p in parts)
                {
                    try { p.SpoolName = ""; } catch { }
                    // The colour is removed even when clearing the name failed.
                    if (view != null) SpoolUi.Unpaint(view, p);
                }
                if (t.Commit() != TransactionStatus.Committed) return Result.Failed;
            }
            // This reports the number of parts selected, including any that couldn't be cleared.
            try { if (SpoolUi.Last != null) SpoolUi.Last.Value = "Unassigned " + parts.Count + " parts"; } catch { }
            return Result.Succeeded;
        }
    }
}
