/*
 * Drives the add-in's ribbon tab in a Revit process started with no job ticket on one sample
 * model, by typing commands on its input and matching what it prints. Start waits for the active
 * view before any command is sent, Click waits for the button's result word, and Saved saves the
 * model to read back one element's stored state. Tests cover spool assign, unassign, add-to-last
 * and select, per-view spool colours, and two toggles that persist because Restart reuses the same
 * home folder. Each process is disposed by a using block, which also deletes its home folder.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Halo.Tests
{
    /// <summary>The K & O tab (U1–U6, U8, U10, U11): the stand-in Revit started
    /// without a ticket on spools-level1.json, clicking the buttons the add-in built.</summary>
    public class RibbonTests
    {
        static RevitProcess Start()
        {
            // No extra environment settings; the model path is the one command-line model.
            var r = new RevitProcess(null, RevitProcess.Model("spools-level1.json"));
            // Commands sent before the model's view is active could act on nothing, so every test
            // begins by waiting for this line.
            r.WaitFor("Active view: Level 1 - Mech");
            return r;
        }

        /// <summary>
        /// Waits for ": Succeeded" unless another result is given; only output printed after the
        /// click is returned, so earlier clicks can't satisfy the match.
        /// </summary>
        static string Click(RevitProcess r, string button, string result = "Succeeded") { return r.Do("click " + button, ": " + result); }

        // The saved model's element with this id.
        static JObject Saved(RevitProcess r, long id)
        {
            // saved.json sits in the run's home folder and is removed with it on Dispose.
            string f = Path.Combine(r.Home, "saved.json");
            // Waiting for "Saved " guarantees the file is complete before it is read.
            r.Do("save " + f, "Saved ");
            // Single throws if no element, or more than one, has this id.
            return JObject.Parse(File.ReadAllText(f))["elements"].Cast<JObject>().Single(e => (long)e["id"] == id);
        }

        [Fact]
        public void TheTabShowsEveryItemAndAboutShowsTheVersion()
        {
            using (var r = Start())
            {
                // Waiting for HaloAbout, the tab's last button, makes the returned text hold the
                // listing of every item before it.
                string ribbon = r.Do("ribbon", "HaloAbout");
                foreach (string item in new[] {
                    "Tab K & O", "Panel Spools", "TextBox HaloSpoolPrefix: \"\" (Prefix (e.g. WNH-01-C))",
                    "ComboBox HaloSpoolArea: No area [No area, Area A, Area B, Area C, Area D, Area E, Area F, Area G, Area H]",
                    "TextBox HaloSpoolLast: \"\" (Last spool assigned) (disabled)", "PushButton HaloSpoolAssign: Assign Spool",
                    "PushButton HaloSpoolClear: Unassign", "PushButton HaloSpoolAddLast: Add to Last", "PushButton HaloSpoolSelect: Select Spool",
                    "Panel View", "PushButton HaloSpoolColors: Spool Colors", "PushButton HaloSystemColors: System Colors",
                    "Panel K & O", "PushButton HaloStay: Stay on K & O", "PushButton HaloShowClaude: Show Claude",
                    "PushButton HaloClaudeEdit: Claude Look Only", "PushButton HaloAbout: About" })
                    Assert.Contains(item, ribbon);

                string version = AssemblyName.GetAssemblyName(Path.Combine(RevitProcess.Root, "bin", "Halo.dll")).Version.ToString(3);
                Assert.Contains("TaskDialog [Brightwater Works] Brightwater Works for Revit " + version + " |", Click(r, "HaloAbout"));
            }
        }

        [Fact]
        public void AssignUnassignAddToLastAndSelectSpool()
        {
            using (var r = Start())
            {
                // Nothing selected / no spool yet: the dialogs.
                Assert.Contains("Select the fabrication parts for the spool first.", Click(r, "HaloSpoolAssign", "Cancelled"));
                Assert.Contains("Assign a spool first.", Click(r, "HaloSpoolAddLast", "Cancelled"));

                // U2: no prefix, the name is suggested from the CHW parts on Level 1 and Area A.
                r.Do("select 1001 1002", "Selected 2");
                r.Do("pick HaloSpoolArea Area A", "= Area A");
                // The name is built from service, level, area letter and a counter: CHW, 01, A, 1.
                Assert.Contains("Transaction committed: K & O: assign spool CHW-01-A-1", Click(r, "HaloSpoolAssign"));
                // The Last box shows the spool name, two spaces, then its part count.
                Assert.Contains("HaloSpoolLast: \"CHW-01-A-1  (2 parts)\"", r.Do("ribbon", "HaloAbout"));
                // A part borrowed by someone else: Revit undoes the change, and Last stays.
                r.Do("select 1005", "Selected 1");
                // The failed attempt still used the next number, -2, in its transaction name
                // before Revit rolled it back.
                Assert.Contains("Transaction rolled back: K & O: assign spool CHW-01-A-2", Click(r, "HaloSpoolAssign", "Failed"));
                Assert.Contains("HaloSpoolLast: \"CHW-01-A-1  (2 parts)\"", r.Do("ribbon", "HaloAbout"));
                // With a prefix typed, names become the prefix plus a counter, so the next spools
                // are WNH-01-C-1 and -2.
                r.Do("type HaloSpoolPrefix WNH-01-C", "= WNH-01-C");
                r.Do("select 1003", "Selected 1");
                Assert.Contains("assign spool WNH-01-C-1", Click(r, "HaloSpoolAssign"));
                r.Do("select 2001", "Selected 1");
                // 2001 is on Level 2 but still takes the typed prefix, since the prefix replaces
                // the suggested name.
                Assert.Contains("assign spool WNH-01-C-2", Click(r, "HaloSpoolAssign"));

                // Parts already in spools: asked first; No changes nothing.
                r.Do("select 1001 1004", "Selected 2");
                // The answer is queued before the click, so the Yes/No dialog reads "No" as soon
                // as it opens.
                r.Send("answer No");
                string no = Click(r, "HaloSpoolAssign", "Cancelled");
                // The dialog lists the spools the parts already belong to and offers the name the
                // next assignment would take.
                Assert.Contains("already in a spool | CHW-01-A-1, HHW-01-B-7 /  / Move them into WNH-01-C-3? | buttons: Yes, No -> No", no);
                // Choosing No must not open any transaction, not even one rolled back.
                Assert.DoesNotContain("Transaction", no);

                // U3: the selected parts leave their spools.
                Assert.Contains("Transaction committed: K & O: unassign spool", Click(r, "HaloSpoolClear"));
                Assert.Equal("", (string)Saved(r, 1004)["fab"]["spool"]);

                // U4: 1001 joins the last spool, WNH-01-C-2, which now has two parts in the model.
                r.Do("select 1001", "Selected 1");
                // Add to Last uses the last spool assigned, WNH-01-C-2, not the spool 1001 just
                // left.
                Assert.Contains("add to spool WNH-01-C-2", Click(r, "HaloSpoolAddLast"));
                Assert.Contains("HaloSpoolLast: \"WNH-01-C-2  (2 parts)\"", r.Do("ribbon", "HaloAbout"));

                // U5: one part of the spool selected → all of it.
                r.Do("select 2001", "Selected 1");
                // Selecting one part of a spool and clicking Select Spool selects every part in
                // it, here 1001 and 2001.
                Assert.Contains("Selected 2 elements: 1001, 2001", Click(r, "HaloSpoolSelect"));
                // 1002 was never reselected, so it keeps its first spool.
                Assert.Equal("CHW-01-A-1", (string)Saved(r, 1002)["fab"]["spool"]);
            }
        }

        [Fact]
        public void SpoolColorsPaintsSpoolsInThisViewAndClearsOnlyItsOwn()
        {
            using (var r = Start())
            {
                r.Do("select 1001 1002", "Selected 2");
                Click(r, "HaloSpoolAssign");
                // Colours apply to the active view only and open their own transaction.
                Assert.Contains("Transaction committed: B & W: spool colours on", Click(r, "HaloSpoolColors"));
                r.Do("select 1002", "Selected 1");
                // Unassigning after colours are on must also drop that part's colour override.
                Click(r, "HaloSpoolClear");

                // Element 10 is the active view; its overrides are keyed by element id.
                var o = (JObject)Saved(r, 10)["view"]["overrides"];
                // Spool colour sets line and surface to the same colour.
                Assert.Equal((string)o["1001"]["line"], (string)o["1001"]["surface"]);
                Assert.Equal(5, (long)o["1001"]["surface_pattern"]);                // the solid fill
                Assert.NotNull(o["1004"]["surface"]);                              // HHW-01-B-7 in its own colour
                Assert.Null(o["1002"]);                                            // unassigned: colour gone
                Assert.Equal("#ff0000", (string)o["1003"]["line"]);                // the user's own override
                Assert.Null(o["2001"]);                                            // on Level 2, not in this view

                // The "(on)" marker follows the active view: it shows only while the painted view
                // is active.
                Assert.Contains("HaloSpoolColors: Spool Colors (on)", r.Do("ribbon", "HaloAbout"));
                r.Do("view Level 2 - Mech", "Active view");
                Assert.DoesNotContain("Colors (on)", r.Do("ribbon", "HaloAbout"));
                r.Do("view Level 1 - Mech", "Active view");
                Assert.Contains("Colors (on)", r.Do("ribbon", "HaloAbout"));

                Assert.Contains("spool colours off", Click(r, "HaloSpoolColors"));
                // Turning colours off removes only the overrides the add-in set, leaving the
                // user's own on 1003.
                Assert.Equal(new[] { "1003" }, ((JObject)Saved(r, 10)["view"]["overrides"]).Properties().Select(p => p.Name));
            }
        }

        [Fact]
        public void StayOnKAndOBringsTheTabBackAfterASelectionAndSurvivesARestart()
        {
            using (var r = Start())
            {
                // Click returns the output printed after it, which includes the line saying which
                // tab came to the front.
                Assert.Contains("Ribbon tab in front: K & O", Click(r, "HaloStay"));
                Assert.Contains("HaloStay: Stay on K & O (on)", r.Do("ribbon", "HaloAbout"));
                // A selection brings the Modify tab forward; waiting for the add-in's tab to
                // return makes the output hold both lines in order.
                Assert.Contains("Ribbon tab in front: Modify", r.Do("select 1001", "Ribbon tab in front: K & O"));
                // Restart quits this process and opens a new one on the same home; the inner using
                // disposes it first and deletes that folder.
                using (var again = r.Restart())
                {
                    // The new process needs its model opened before the saved toggle can be
                    // checked.
                    again.WaitFor("Active view: Level 1 - Mech");
                    Assert.Contains("HaloStay: Stay on K & O (on)", again.Do("ribbon", "HaloAbout"));
                    Assert.Contains("Ribbon tab in front: Modify", again.Do("select 1001", "Ribbon tab in front: K & O"));
                }
            }
        }

        [Fact]
        public void ClaudeEditFlipsItsTextAndSurvivesARestart()
        {
            using (var r = Start())
            {
                // The result word is not checked here; the label and the log show the change.
                Click(r, "HaloClaudeEdit");
                Assert.Contains("HaloClaudeEdit: Claude Can Edit", r.Do("ribbon", "HaloAbout"));
                // The toggle writes a log line under XDG_DATA_HOME, which the process gets as
                // Home/data.
                Assert.Contains("Claude can edit", File.ReadAllText(Path.Combine(r.Home, "data", "Halo", "claude-revit-log.txt")));
                using (var again = r.Restart())
                {
                    again.WaitFor("Active view: Level 1 - Mech");
                    Assert.Contains("HaloClaudeEdit: Claude Can Edit", again.Do("ribbon", "HaloAbout"));
                    // After a restart the toggle still flips back, so the saved state is read and
                    // also written again.
                    Click(again, "HaloClaudeEdit");
                    Assert.Contains("HaloClaudeEdit: Claude Look Only", again.Do("ribbon", "HaloAbout"));
                }
            }
        }
    }
}
