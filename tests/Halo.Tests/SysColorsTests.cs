/*
 * Exercises the system-colour command and the snapshot command against JSON test models. Some
 * tests open a model in-process and call the SysColors helpers (Read, Apply, SaveStandard,
 * LoadStandard, Target) directly. Others click the command and drive its modal window from a
 * timer, or send text commands to a separate RevitProcess and check its printed output. Tests that
 * write the colour standard or snapshots point the OneDrive environment variable, in this process
 * or the child's, at a fresh temporary folder that is deleted afterwards. Shared helpers find
 * controls recursively, press buttons by caption and read the window's Rows property by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;
using SelreRel;
using Xunit;

namespace Halo.Tests
{
    /// U7 System Colors (the command on an open model, its modal window driven through its own controls, under Xvfb) and U9 Show Claude.
    public class SysColorsTests
    {
        /// <summary>
        /// Opens the plant model through a new application object with no UI, for tests that call
        /// the SysColors helpers directly.
        /// </summary>
        static Document Open() { return new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(RevitProcess.Model("syscolors-plant.json")), new OpenOptions()); }
        /// <summary>
        /// Returns null when no element of that class has the name, and throws if more than one
        /// does.
        /// </summary>
        static T Named<T>(Document d, string n) where T : Element { return new FilteredElementCollector(d).OfClass(typeof(T)).Cast<T>().SingleOrDefault(e => e.Name == n); }
        /// <summary>
        /// Single throws unless exactly one row has the name, so a missing or duplicated row fails
        /// the test.
        /// </summary>
        static SysRow Row(List<SysRow> rows, string name) { return rows.Single(r => r.Name == name); }

        static string OneDrive()
        {
            // Eight hex characters of a new GUID give each test its own folder under the temp
            // path, so parallel or repeated runs do not share files.
            string d = Path.Combine(Path.GetTempPath(), "halo-od-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The Halo Software subfolder is created up front because the tests read the standard
            // file and snapshots from inside it.
            Directory.CreateDirectory(Path.Combine(d, "Halo Software"));
            return d;
        }

        /// <summary>
        /// Reads a property named Rows from whatever form opened; this throws if that form has no
        /// such property.
        /// </summary>
        static List<SysRow> Rows(Form f) { return (List<SysRow>)f.GetType().GetProperty("Rows").GetValue(f); }
        /// <summary>
        /// Depth-first walk in which each control comes before its children, so buttons and grids
        /// nested inside panels are still found.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
        /// <summary>
        /// A caption matching zero or several buttons fails the test; DoEvents lets the click's
        /// queued handlers run before the next assertion.
        /// </summary>
        static void Press(Form f, string text) { All(f).OfType<Button>().Single(b => b.Text == text).PerformClick(); Application.DoEvents(); }

        // Clicks System Colors on the active model, as the stand-in Revit does, and works the modal
        // window it opens from a timer ticking in the window's own loop. Returns what Revit printed.
        static string Click(UIApplication ui, Result expected, Action<Form> work)
        {
            // The tick runs inside the window's message loop, so an exception there is stored here
            // and rethrown once Execute returns.
            Exception failed = null;
            // A Windows Forms timer ticks on the UI thread, so it keeps firing while Execute is
            // blocked in the modal loop.
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                // Until the command shows its window no form is visible, and the tick returns to
                // try again 50 ms later.
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // Stopping before the work keeps a later tick from running it a second time while
                // the work pumps messages.
                t.Stop();
                // Closing the form on failure ends the modal loop, so Execute returns instead of
                // hanging.
                try { work(f); } catch (Exception ex) { failed = ex; f.Close(); }
            };
            // Console output is captured so the command's report lines can be returned and
            // checked.
            TextWriter was = Console.Out, printed = new StringWriter();
            string message = ""; Result r;
            Console.SetOut(printed);
            try { t.Start(); r = new SystemColors().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }
            finally { t.Dispose(); Console.SetOut(was); }
            // Rethrown with its original stack after the console is restored and before the result
            // check, so the real failure is reported, not a result mismatch.
            if (failed != null) ExceptionDispatchInfo.Capture(failed).Throw();
            Assert.Equal(expected, r);
            return printed.ToString();
        }

        [Fact]
        public void SystemColorsWindowColoursTypesAndServicesAndKeepsTheStandard()
        {
            // The previous OneDrive value is kept so the finally block can restore it.
            string od = OneDrive(), was = Environment.GetEnvironmentVariable("OneDrive");
            Environment.SetEnvironmentVariable("OneDrive", od);
            try
            {
                var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
                Document doc = ui.Open(RevitProcess.Model("syscolors-plant.json")).Document;
                string report = Click(ui, Result.Succeeded, f =>
                {
                    // Each expected string is Kind, Name and Parts joined by spaces, so "Piping
                    // Chilled Water 2" is a Piping row named Chilled Water with Parts 2.
                    Assert.Equal(new[] { "Piping Chilled Water 2", "Duct Supply Air 1", "Fabrication Domestic Cold 2", "Fabrication Exhaust 1" },
                        Rows(f).Select(r => r.Kind + " " + r.Name + " " + r.Parts));
                    // A click on the System header leaves each row beside the system it picks for
                    var grid = All(f).OfType<DataGridView>().Single();
                    // Invokes the grid's protected header-click handler for column 1 with row
                    // index -1, which marks a header click.
                    typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(1, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
                    // After sorting, grid column 1 must still list names in the same order as
                    // Rows, showing the grid and the list stay aligned.
                    Assert.Equal(Rows(f).Select(r => r.Name), grid.Rows.Cast<DataGridViewRow>().Select(x => (string)x.Cells[1].Value));
                    // Ticking the window's only check box widens the list from four rows to the
                    // seven checked next.
                    All(f).OfType<CheckBox>().Single().Checked = true;
                    Assert.Equal(new[] { "Chilled Water", "Domestic Hot Water", "Return Air", "Supply Air", "Domestic Cold", "Exhaust", "Supply" }, Rows(f).Select(r => r.Name));
                    Row(Rows(f), "Chilled Water").New = "#ff0000";
                    Row(Rows(f), "Exhaust").New = "#0000a0";
                    Press(f, "Save as standard");
                    // The standard file must hold the Exhaust colour entered in the window,
                    // written before Apply runs.
                    Assert.Contains("{\"kind\": \"Fabrication\", \"name\": \"Exhaust\", \"color\": \"#0000a0\"}", File.ReadAllText(Path.Combine(od, "Halo Software", "System Colors.json")));
                    Press(f, "Apply");
                });
                // The report is the console output captured by Click.
                Assert.Contains("System Colors] 1 system type now use their colour", report);
                Assert.Contains("1 fabrication service coloured by filter in this view.", report);
                Material m = Named<Material>(doc, "Halo - Chilled Water");
                Assert.Equal("#ff0000", SysColors.Hex(m.Color));
                Assert.False(m.UseRenderAppearanceForShading);
                // The system type with element id 10 must now point at the Halo material and carry
                // the same line colour.
                var cw = (MEPSystemType)doc.GetElement(new ElementId(10));
                Assert.Equal(m.Id, cw.MaterialId);
                Assert.Equal("#ff0000", SysColors.Hex(cw.LineColor));
                // The Fabrication row is coloured through a view filter named after the service,
                // not through a material.
                var filter = Named<ParameterFilterElement>(doc, "Halo - Service - Exhaust");
                Assert.True(doc.ActiveView.GetIsFilterEnabled(filter.Id));
                Assert.Equal("#0000a0", SysColors.Hex(doc.ActiveView.GetFilterOverrides(filter.Id).SurfaceForegroundPatternColor));
                // Read back, the applied colours are the rows' current ones
                Assert.Equal("#0000a0", Row(SysColors.Read(doc, doc.ActiveView, false), "Exhaust").Current);

                // Another model takes the standard's colours
                ui.Open(RevitProcess.Model("syscolors-plant.json"));
                Click(ui, Result.Cancelled, f =>
                {
                    // Only rows held by the saved standard get a New colour; Supply Air was never
                    // saved, so its New stays null.
                    Press(f, "Use standard colours");
                    Assert.Equal("#ff0000", Row(Rows(f), "Chilled Water").New);
                    Assert.Equal("#0000a0", Row(Rows(f), "Exhaust").New);
                    Assert.Null(Row(Rows(f), "Supply Air").New);
                    // Closing without applying makes the command return Cancelled, as Click
                    // expects here.
                    Press(f, "Close");
                });
            }
            finally { Environment.SetEnvironmentVariable("OneDrive", was); Directory.Delete(od, true); }
        }

        [Fact]
        public void SystemColorsRefusesAFamily()
        {
            // Runs a separate process on a family document; the output returned for the click must
            // contain the refusal message.
            using (var r = new RevitProcess(null, RevitProcess.Model("syscolors-family.json")))
                Assert.Contains("System Colors works in a project, not a family.", r.Do("click HaloSystemColors", "Command SelreRel.SystemColors: Cancelled"));
        }

        [Fact]
        public void ApplySkipsRowsWhoseNewColourIsTheCurrentOneOrUnreadable()
        {
            Document doc = Open();
            List<SysRow> rows = SysColors.Read(doc, doc.ActiveView, false);
            Row(rows, "Supply Air").New = "#00FF00";
            // #00FF00 is treated as the current colour despite its letter case, so nothing is
            // applied.
            Assert.Equal("Nothing changed.", SysColors.Apply(doc, doc.ActiveView, rows));
            Row(rows, "Chilled Water").New = "#123456";
            // "#12" cannot be read as a colour, so Apply lists Exhaust under Not changed and
            // leaves its New value as typed.
            Row(rows, "Exhaust").New = "#12";
            string report = SysColors.Apply(doc, doc.ActiveView, rows);
            Assert.StartsWith("1 system type now", report);
            Assert.Contains("Not changed:\nExhaust: ", report);
            Assert.Equal("#12", Row(rows, "Exhaust").New);
            // The skipped Supply Air row must not have caused a material to be created.
            Assert.Null(Named<Material>(doc, "Halo - Supply Air"));
        }

        [Fact]
        public void SavingTheStandardMergesWithWhatItHolds()
        {
            string od = OneDrive(), path = Path.Combine(od, "Halo Software", "System Colors.json");
            try
            {
                File.WriteAllText(path, "[{\"kind\": \"Piping\", \"name\": \"Steam\", \"color\": \"#AABBCC\"}, {\"kind\": \"Duct\", \"name\": \"Supply Air\", \"color\": \"#111111\"}]");
                // Supply Air differs from the file only in case and a trailing space, Exhaust has
                // only New, and Chilled Water has no colour at all.
                int n = SysColors.SaveStandard(path, new[]
                {
                    new SysRow { Kind = "duct", Name = "supply air ", Current = "#00ff00" },
                    new SysRow { Kind = "Fabrication", Name = "Exhaust", New = "#0000A0" },
                    new SysRow { Kind = "Piping", Name = "Chilled Water" },
                });
                // Two rows carry a colour; Chilled Water has neither New nor Current and is not
                // counted.
                Assert.Equal(2, n);
                var std = SysColors.LoadStandard(path);
                // Keys become lower-case kind|name with the name trimmed and colours lower-cased.
                // Supply Air's #111111 is replaced by its Current #00ff00 since New is absent, and
                // Steam survives from the file, leaving three entries.
                Assert.Equal(new[] { "duct|supply air=#00ff00", "fabrication|exhaust=#0000a0", "piping|steam=#aabbcc" }, std.Select(kv => kv.Key + "=" + kv.Value).OrderBy(x => x));
            }
            finally { Directory.Delete(od, true); }
        }

        [Fact]
        public void FiltersGoOnTheTemplateOnlyWhenItControlsThem()
        {
            Document doc = Open();
            // Level 1 Fab's template controls its filters, so Target returns the template, while
            // Level 2 returns itself.
            Assert.Equal("Fab Template", SysColors.Target(doc, Named<View>(doc, "Level 1 Fab")).Name);
            Assert.Equal("Level 2", SysColors.Target(doc, Named<View>(doc, "Level 2")).Name);
            var rows = SysColors.Read(doc, Named<View>(doc, "Level 1 Fab"), false);
            Row(rows, "Domestic Cold").New = "#00aaff";
            Assert.Contains("in the view template \"Fab Template\"", SysColors.Apply(doc, Named<View>(doc, "Level 1 Fab"), rows));
            // Applying through the template leaves exactly one filter on it.
            Assert.Single(Named<View>(doc, "Fab Template").GetFilters());
        }

        [Fact]
        public void ShowClaudeSavesTheViewAndSelectionUnderOneDrive()
        {
            string od = OneDrive();
            try
            {
                // The child process gets its own OneDrive variable pointing at the temp folder.
                using (var r = new RevitProcess(new Dictionary<string, string> { { "OneDrive", od } }))
                {
                    r.WaitFor("started: Succeeded");
                    // With no model open the command cancels with a message.
                    Assert.Contains("Open a model first.", r.Do("click HaloShowClaude", "Command SelreRel.ShowClaude: Cancelled"));
                    r.Do("open " + RevitProcess.Model("syscolors-plant.json"), "Active view");
                    // Selects elements 1000 and 1005, which snapshot.json must list later.
                    r.Do("select 1000 1005", "Selected 2");
                    string shown = r.Do("click HaloShowClaude", "Command SelreRel.ShowClaude: Succeeded");
                    // Exactly one snapshot folder must exist, and its name ends with the view's
                    // name.
                    string dir = Directory.GetDirectories(Path.Combine(od, "Halo Software", "Claude", "Snapshots")).Single();
                    Assert.EndsWith(" Level 1 Coordination", dir);
                    Assert.Contains("The view and the 2 selected elements are saved in: / " + dir, shown);
                    Assert.Equal(new[] { "snapshot.json", "view.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));
                    // The image file must start with the four-byte PNG signature.
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, "view.png")).Take(4));
                    var snap = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(dir, "snapshot.json")));
                    Assert.Equal("Plant Room", (string)snap["model"]);
                    Assert.Equal("Level 1 Coordination", (string)snap["view"]["name"]);
                    // in_view counts elements by category, and this view shows two pipes.
                    Assert.Equal(2, (int)snap["in_view"]["Pipes"]);
                    Assert.Equal(new[] { "1000", "1005" }, snap["selected"].Select(e => (string)e["id"]));
                }
            }
            finally { Directory.Delete(od, true); }
        }
    }
}
