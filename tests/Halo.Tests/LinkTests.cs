using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Halo.Tests
{
    /// <summary>The Claude link as a client uses it: the session file, then one JSON line to its
    /// port and one line back, against the stand-in Revit in UI mode with link-plant.json open.</summary>
    public class LinkTests
    {
        /// <summary>
        /// The reply starts with this for edit operations and write scripts sent before CanEdit.
        /// </summary>
        const string LookOnly = "Claude can only look in this Revit right now.";

        /// <summary>
        /// Link owns the RevitProcess and disposes it.
        /// </summary>
        sealed class Link : IDisposable
        {
            public readonly RevitProcess R;
            /// <summary>
            /// With model true it waits for the plan view to become active; otherwise it waits only
            /// for startup.
            /// </summary>
            public Link(bool model = true)
            {
                R = model ? new RevitProcess(null, RevitProcess.Model("link-plant.json")) : new RevitProcess();
                R.WaitFor(model ? "Active view: Level 1 - Mech" : "started: Succeeded");
                // The file is rewritten whole when a view is activated: read it once it holds the model.
                for (int i = 0; i < 200 && (Session == null || (model && (string)Session["model"] == null)); i++)
                {
                    System.Threading.Thread.Sleep(50);
                    // Single() throws while there are zero or several session files, and a
                    // half-written file fails to parse; both are swallowed and retried every 50
                    // ms, up to 200 times (10 s). If every try fails, Session stays null and the
                    // first request throws.
                    try { Session = JObject.Parse(File.ReadAllText(Directory.GetFiles(Sessions, "*.json").Single())); } catch { }
                }
            }
            public string Sessions { get { return Path.Combine(R.Home, "data", "Halo", "revit-sessions"); } }
            public readonly JObject Session;

            /// <summary>
            /// One connection per request; the reply is the first line read, or null if the server
            /// closes before sending one.
            /// </summary>
            public string Raw(string line)
            {
                using (var c = new TcpClient("127.0.0.1", (int)Session["port"]))
                {
                    var s = c.GetStream();
                    var b = Encoding.UTF8.GetBytes(line + "\n");
                    s.Write(b, 0, b.Length);
                    return new StreamReader(s, Encoding.UTF8).ReadLine();
                }
            }
            public JObject Ask(string op, object args = null, string token = null)
            {
                // The token defaults to the session's and args to an empty object; Formatting.None
                // keeps the request on one line, which newline framing needs.
                return JObject.Parse(Raw(new JObject { ["token"] = token ?? (string)Session["token"], ["op"] = op, ["args"] = JToken.FromObject(args ?? new { }) }.ToString(Newtonsoft.Json.Formatting.None)));
            }
            public JToken Ok(string op, object args = null)
            {
                var r = Ask(op, args);
                // The whole reply is the assertion message, so a failure shows the server's error.
                Assert.True((bool)r["ok"], r.ToString());
                return r["result"];
            }
            public string Error(string op, object args = null)
            {
                var r = Ask(op, args);
                Assert.False((bool)r["ok"], r.ToString());
                return (string)r["error"];
            }
            public JToken Element(long id, params string[] fields) { return Ok("get_elements", new { ids = new[] { id }, fields })["elements"][0]; }
            /// <summary>
            /// Counts Pipes that match one where clause; the where tests use it.
            /// </summary>
            public int Total(object where) { return (int)Ok("get_elements", new { category = "Pipes", where = new[] { where } })["total"]; }
            public JObject Saved()
            {
                // Saves the open model to a file under Home and parses it, so tests can check
                // stored state such as view overrides.
                string f = Path.Combine(R.Home, "saved.json");
                R.Do("save " + f, "Saved ");
                return JObject.Parse(File.ReadAllText(f));
            }
            /// <summary>
            /// Clicking the add-in's edit button grants edit rights, which status then reports as
            /// can_edit.
            /// </summary>
            public void CanEdit() { R.Do("click HaloClaudeEdit", "Command SelreRel.ClaudeEdit: Succeeded"); }
            public void Dispose() { R.Dispose(); }
        }

        static string[] Ids(JToken rows) { return rows["elements"].Select(e => (string)e["id"]).ToArray(); }

        [Fact]
        public void L1_TheSessionFileAndPingAnswerOnlyTheKey()
        {
            using (var l = new Link())
            {
                var s = l.Session;
                // The token in the session file is 48 characters long.
                Assert.Equal(48, ((string)s["token"]).Length);
                Assert.Equal("Plant Room", (string)s["model"]);   // rewritten when the view was activated
                // A raw string comparison pins the exact serialization, including can_edit false
                // before CanEdit.
                Assert.Equal("{\"ok\":true,\"result\":{\"revit\":\"2024\",\"can_edit\":false}}", l.Raw("{\"token\":\"" + s["token"] + "\",\"op\":\"ping\"}"));
                Assert.Equal("wrong key", (string)l.Ask("ping", null, "0123")["error"]);
                // A line that isn't JSON gets a fixed bad-request reply.
                Assert.Equal("{\"ok\":false,\"error\":\"bad request\"}", l.Raw("hello"));
                Assert.Equal("Halo's add-in doesn't know 'nope'.", l.Error("nope"));
                l.R.Do("quit", "Revit closed");
                // Quitting Revit removes the session file.
                Assert.Empty(Directory.GetFiles(l.Sessions));
            }
        }

        [Fact]
        public void L2_StatusAnswersBeforeAndAfterAModelIsOpen()
        {
            using (var l = new Link(false))
            {
                var st = l.Ok("status");
                Assert.Equal("2024 (24.0.0.0-standin)", (string)st["revit"]);
                Assert.Empty(st["models"]);
                Assert.Null(st["active_view"]);
                // Operations that need a model fail while none is open, though status still
                // answers.
                Assert.Equal("No model is open in Revit.", l.Error("get_elements"));
                l.R.Do("open " + RevitProcess.Model("link-plant.json"), "Active view:");
                l.R.Do("select 101 201", "Selected 2");
                st = l.Ok("status");
                Assert.Equal("Plant Room", (string)st["models"][0]["title"]);
                Assert.True((bool)st["models"][0]["active"]);
                Assert.Equal("Level 1 - Mech", (string)st["active_view"]["name"]);
                Assert.Equal(2, (int)st["selected"]);
                // View ids come back as strings.
                Assert.Equal("20", (string)st["open_views"][0]["id"]);
            }
        }

        [Fact]
        public void L3_GetElementsBySelectionCategoryWhereFieldsAndPage()
        {
            using (var l = new Link())
            {
                Assert.Equal(new[] { "101", "102", "103" }, Ids(l.Ok("get_elements", new { category = "Pipes" })));
                // The built-in category name OST_PipeCurves finds the same 3 pipes as "Pipes".
                Assert.Equal(3, (int)l.Ok("get_elements", new { category = "OST_PipeCurves" })["total"]);
                var big = l.Ok("get_elements", new { category = "Pipes", where = new[] { new { param = "Length", op = ">", value = "10" } }, fields = new[] { "location", "bbox", "Comments" } });
                Assert.Equal(new[] { "102", "103" }, Ids(big));
                // A curve's location comes back as from and to points, the bbox as min and max,
                // and each requested parameter under its own name.
                Assert.Equal("{\"id\":102,\"category\":\"Pipes\",\"family\":\"Pipe Types\",\"type\":\"Copper\",\"level\":\"Level 1\",\"from\":[60,0,108],\"to\":[204,0,108],\"bbox\":[[60,0,108],[204,0,108]],\"Comments\":\"return\"}",
                    big["elements"][0].ToString(Newtonsoft.Json.Formatting.None));
                var page = l.Ok("get_elements", new { category = "Pipes", limit = 1, offset = 2 });
                // With 3 pipes, offset 2 and limit 1 return only the third pipe, 103.
                Assert.Equal("3 2 1 103", page["total"] + " " + page["offset"] + " " + page["returned"] + " " + page["elements"][0]["id"]);
                Assert.StartsWith("No category named 'Nope'.", l.Error("get_elements", new { category = "Nope" }));
                l.R.Do("select 201", "Selected 1");
                var sel = l.Ok("get_selection", new { fields = new[] { "location", "Mark" } })["elements"].Single();
                // A point-located element reports "at" instead of from and to.
                Assert.Equal("AHU-1 [480,0,0] AHU-1", sel["name"] + " " + sel["at"].ToString(Newtonsoft.Json.Formatting.None) + " " + sel["Mark"]);
            }
        }

        [Fact]
        public void L4_QueryViewsAndElements()
        {
            using (var l = new Link())
            {
                var views = l.Ok("query", new { kind = "views" });
                Assert.Equal(new[] { "Level 1 - Mech", "Coordination 3D", "Claude 3D Template" }, views.Select(v => (string)v["name"]));
                Assert.Equal("HVAC", (string)views[0]["params"]["Sub-Discipline"]);
                // Lowercase "ahu" finds AHU-1.
                var ahu = l.Ok("query", new { kind = "elements", match = "ahu" }).Single();
                Assert.Equal("FamilyInstance [444,0,108] 0.5004", ahu["class"] + " " + ahu["connectors"][0]["o"].ToString(Newtonsoft.Json.Formatting.None) + " " + ahu["connectors"][0]["r"]);
                // limit caps the number of elements returned.
                Assert.Equal(2, l.Ok("query", new { kind = "elements", match = "pipe", limit = 2 }).Count());
            }
        }

        [Fact]
        public void L5_SelectOpenViewIsolateHideReset()
        {
            using (var l = new Link())
            {
                Assert.Equal(2, (int)l.Ok("select", new { ids = new[] { 101, 102 }, zoom = true })["selected"]);
                l.R.WaitFor("Zoomed to 2 elements in Level 1 - Mech");
                Assert.Equal(2, (int)l.Ok("status")["selected"]);
                // Recording the output length lets the next WaitFor look only at text written
                // after open_view is sent.
                int from = l.R.Output.Length;
                // "coordination" finds Coordination 3D; the reply only says it is opening, so the
                // test waits for the view to become active.
                Assert.Equal("Coordination 3D", (string)l.Ok("open_view", new { view = "coordination" })["opening"]);
                l.R.WaitFor("Active view: Coordination 3D", 10, from);
                // in_view counts the elements shown in the active view.
                Func<int> shown = () => (int)l.Ok("get_elements", new { in_view = true })["total"];
                int all = shown();
                l.Ok("isolate", new { ids = new[] { 201 } });
                Assert.Equal(1, shown());
                l.Ok("isolate", new { mode = "reset" });
                // Hide mode hides only element 201, so one fewer element is shown than with
                // nothing hidden.
                l.Ok("isolate", new { ids = new[] { 201 }, mode = "hide" });
                Assert.Equal(all - 1, shown());
                l.Ok("isolate", new { mode = "reset" });
                Assert.Equal(all, shown());
                l.R.WaitFor("Reset temporary hide/isolate in Coordination 3D");
            }
        }

        [Fact]
        public void L6_GetViewAndASnapshotPng()
        {
            using (var l = new Link())
            {
                var v = l.Ok("get_view", new { view = "Level 1 - Mech" });
                Assert.Equal("FloorPlan Mechanical HVAC 48 Level 1", v["type"] + " " + v["discipline"] + " " + v["sub_discipline"] + " " + v["scale"] + " " + v["level"]);
                var r = l.Ask("snapshot", new { view = "Coordination 3D", pixels = 640 });
                Assert.Equal("Coordination 3D", (string)r["result"]["view"]);
                var png = Convert.FromBase64String((string)r["image"]);
                // A PNG starts with a byte, then "PNG"; bytes 16 to 19 hold the IHDR width,
                // big-endian, which here must be 640.
                Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
                Assert.Equal(640, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            }
        }

        [Fact]
        public void L7_EditsNeedCanEditAndEachIsOneClaudeTransaction()
        {
            using (var l = new Link())
            {
                // One argument object carries every field the edit operations read, so each
                // refusal can't be blamed on a missing argument.
                var any = new { ids = new[] { 101 }, by = new[] { 12, 0, 0 }, color = "#f26a21", changes = new[] { new { id = 101, param = "Comments", value = "x" } } };
                foreach (var op in new[] { "set_parameters", "color_elements", "delete_elements", "move_elements", "copy_elements", "create_3d_view" })
                    Assert.StartsWith(LookOnly, l.Error(op, any));
                // A refused operation starts no transaction.
                Assert.DoesNotContain("Transaction", l.R.Output);
                l.CanEdit();
                Assert.True((bool)l.Ok("status")["can_edit"]);
                var set = l.Ok("set_parameters", new { changes = new[] { new { id = 101, param = "Comments", value = "hot" }, new { id = 201, param = "Bogus", value = "1" } } });
                // The bad change is skipped with its id and reason while the good one is applied,
                // so set is 1.
                Assert.Equal("{\"set\":1,\"skipped\":[\"201: no parameter 'Bogus'\"]}", set.ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal("hot", (string)l.Element(101, "Comments")["Comments"]);
                Assert.Equal(2, (int)l.Ok("color_elements", new { ids = new[] { 101, 201 }, color = "#f26a21" })["elements"]);
                l.Ok("move_elements", new { ids = new[] { 201 }, by = new[] { 12, 0, 0 } });
                var ahu = l.Element(201, "location", "bbox");
                // Moving by 12 in x takes the AHU from [480,0,0] to [492,0,0], and its bbox moves
                // from 444..516 to 456..528.
                Assert.Equal("[492,0,0] [[456,-36,0],[528,36,96]]", ahu["at"].ToString(Newtonsoft.Json.Formatting.None) + " " + ahu["bbox"].ToString(Newtonsoft.Json.Formatting.None));
                long copy = (long)l.Ok("copy_elements", new { ids = new[] { 101 }, by = new[] { 0, 24, 0 } })["new_ids"].Single();
                // Pipe 101 starts at [0,0,108]; a copy offset by 24 in y starts at [0,24,108].
                Assert.Equal("[0,24,108]", l.Element(copy, "location")["from"].ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal(1, (int)l.Ok("delete_elements", new { ids = new[] { copy } })["deleted"]);
                // A deleted id just gives total 0, not an error.
                Assert.Equal(0, (int)l.Ok("get_elements", new { ids = new[] { copy } })["total"]);
                var made = l.Ok("create_3d_view", new { ids = new[] { 101, 201 }, template = "Claude 3D Template", name = "Around AHU" });
                l.R.WaitFor("Active view: Around AHU");
                var m = l.Saved();
                var view = m["elements"].Single(e => (long)e["id"] == (long)made["id"])["view"];
                Assert.Equal("22 [[-2,-5,-2],[46,5,11]]", view["template_id"] + " " + view["section_box"].ToString(Newtonsoft.Json.Formatting.None).Replace(".0", ""));
                // The colour override is stored in view 20, the active plan, under element 201's
                // id.
                Assert.Equal("#f26a21", (string)m["elements"].Single(e => (long)e["id"] == 20)["view"]["overrides"]["201"]["line"]);
                var done = l.R.Output.Split('\n').Where(x => x.StartsWith("Transaction")).Select(x => x.Trim()).ToArray();
                // Each edit commits one named transaction; "set 2" counts both requested changes,
                // including the skipped one.
                Assert.Equal(new[] { "Transaction committed: Claude: set 2 parameter value(s)",
                    "Transaction committed: Claude: colour 2 element(s)", "Transaction committed: Claude: move elements", "Transaction committed: Claude: copy elements",
                    "Transaction committed: Claude: delete 1 element(s)", "Transaction committed: Claude: 3D view Around AHU" }, done);
            }
        }

        [Fact]
        public void L7_AWarningComesBackAndAnErrorUndoesTheWholeChange()
        {
            using (var l = new Link())
            {
                l.CanEdit();
                var r = l.Ask("set_parameters", new { changes = new[] { new { id = 102, param = "Comments", value = "w" } } });
                // A warning comes back in the reply and the change is kept.
                Assert.Equal("[\"Pipe 102 is slightly off axis\"]", r["warnings"].ToString(Newtonsoft.Json.Formatting.None));
                Assert.Equal("w", (string)l.Element(102, "Comments")["Comments"]);
                // An error undoes the whole move, so neither 101 nor 103 moves.
                Assert.Equal("Revit undid the change: Pipe 103 would lose its connection to AHU-1",
                    l.Error("move_elements", new { ids = new[] { 101, 103 }, by = new[] { 12, 0, 0 } }));
                Assert.Equal("[0,0,108] [204,0,108]", l.Element(101, "location")["from"].ToString(Newtonsoft.Json.Formatting.None) + " " + l.Element(103, "location")["from"].ToString(Newtonsoft.Json.Formatting.None));
                // an exception in the work rolls back too; a view name already in use gets the time added
                Assert.Equal("InvalidOperationException: x", l.Error("run_csharp", new { code = "doc.GetElement(new ElementId(201)).Name = \"gone\"; throw new InvalidOperationException(\"x\");", write = true }));
                Assert.Equal("AHU-1", (string)l.Element(201)["name"]);
                l.R.WaitFor("Transaction rolled back: Claude: script");
                // The name Coordination 3D is already taken, so the new view's name starts with it
                // and has more added; open false leaves the active view alone.
                Assert.StartsWith("Coordination 3D ", (string)l.Ok("create_3d_view", new { name = "Coordination 3D", open = false })["view"]);
            }
        }

        [Fact]
        public void L8_RunCSharpAnswersPrintsAndKeepsToItsRules()
        {
            using (var l = new Link())
            {
                Assert.Equal("Plant Room", (string)l.Ok("run_csharp", new { code = "return doc.Title;" })["result"]);
                // Text from log.Print comes back in printed, and a null return comes back as JSON
                // null.
                var pr = l.Ok("run_csharp", new { code = "log.Print(42); return null;" });
                Assert.Equal("42", ((string)pr["printed"]).Trim());
                Assert.Equal(JTokenType.Null, pr["result"].Type);
                Assert.StartsWith(LookOnly, l.Error("run_csharp", new { code = "return 1;", write = true }));
                // Scripts are checked for SaveAs and for making their own transactions.
                Assert.StartsWith("Scripts can't use SaveAs", l.Error("run_csharp", new { code = "doc.SaveAs(\"x\", null); return 1;" }));
                Assert.StartsWith("Don't make transactions", l.Error("run_csharp", new { code = "var t = new Transaction(doc, \"t\"); return 1;" }));
                Assert.Contains("\nline 1: ", l.Error("run_csharp", new { code = "return doc.Nope;" }));
                Assert.Contains("\nline 2: ", l.Error("run_csharp", new { code = "int a = 1;\nreturn a.Nope;" }));
                // Errors in helpers are numbered within helpers.
                Assert.Contains("\nhelpers line 1: ", l.Error("run_csharp", new { code = "return H();", helpers = "static int H() { return \"x\"; }" }));
                l.CanEdit();
                // A returned Parameter comes back as its value text.
                var w = l.Ok("run_csharp", new { code = "var p = doc.GetElement(new ElementId(101)).LookupParameter(\"Comments\"); p.Set(\"by script\"); return p;", write = true });
                Assert.Equal("by script", (string)w["result"]);
                Assert.Equal("by script", (string)l.Element(101, "Comments")["Comments"]);
                // A write script commits exactly one script transaction.
                Assert.Single(l.R.Output.Split('\n'), x => x.StartsWith("Transaction committed: Claude: script"));
            }
        }

        [Fact]
        public void SetParametersConvertsTextByTheParametersKind()
        {
            using (var l = new Link())
            {
                l.CanEdit();
                // Returns the parameter's displayed value after a successful set, or the skip
                // message otherwise.
                Func<string, string, string> set = (param, value) =>
                {
                    var r = l.Ok("set_parameters", new { changes = new[] { new { id = 101, param, value } } });
                    return (int)r["set"] == 1 ? (string)l.Element(101, param)[param] : (string)r["skipped"][0];
                };
                // A Yes/No parameter takes true or false in any case, but other text must be a
                // whole number.
                Assert.Equal("No", set("Insulated", "false"));
                Assert.Equal("Yes", set("Insulated", "TRUE"));
                Assert.Equal("101: 'many' isn't a whole number", set("Insulated", "many"));
                // 254 mm is 10 inches; a bare 3.5 is read as feet, 3' - 6".
                Assert.Equal("0' - 10\"", set("Offset", "254 mm"));
                Assert.Equal("3' - 6\"", set("Offset", "3.5"));
                Assert.Equal("101: couldn't read 'high' as a value", set("Offset", "high"));
                // An element-id parameter takes a numeric id and is shown as the named element's
                // name.
                Assert.Equal("Level 1", set("System Type", "10"));
                Assert.Equal("101: give an element id for 'System Type'", set("System Type", "Copper"));
                Assert.Equal("101: 'Length' is read-only", set("Length", "2"));
                // A null value clears a text parameter.
                Assert.Equal("", set("Comments", null));
                // An unknown element id is skipped, not treated as an error.
                Assert.Equal("9: no such element", (string)l.Ok("set_parameters", new { changes = new[] { new { id = 9, param = "Comments", value = "x" } } })["skipped"][0]);
            }
        }

        [Fact]
        public void WhereComparesNumbersAsNumbersAndTextAsText()
        {
            using (var l = new Link())
            {
                // Text compares ignore case, so RETURN matches both "return" pipes.
                Assert.Equal(2, l.Total(new { param = "Comments", value = "RETURN" }));          // "=" is the default
                Assert.Equal(1, l.Total(new { param = "Comments", op = "!=", value = "return" }));
                Assert.Equal(1, l.Total(new { param = "Comments", op = "contains", value = "UPP" }));
                Assert.Equal(2, l.Total(new { param = "Comments", op = "starts_with", value = "ret" }));
                Assert.Equal(1, l.Total(new { param = "Insulated", op = "empty" }));
                Assert.Equal(2, l.Total(new { param = "Insulated", op = "not_empty" }));
                // Pipe 102 runs from x 60 to x 204, 144 inches or exactly 12 feet, so it fails <
                // 12 and passes <= 12.
                Assert.Equal(1, l.Total(new { param = "Length", op = "<", value = "12" }));
                Assert.Equal(2, l.Total(new { param = "Length", op = "<=", value = "12" }));
                Assert.Equal(2, l.Total(new { param = "Length", op = ">=", value = "12" }));
                // A Yes/No value compares as a number, with Yes as 1.
                Assert.Equal(1, l.Total(new { param = "Insulated", op = ">", value = "0" }));   // Yes is 1
                // A value that doesn't parse as a number makes a numeric compare match nothing.
                Assert.Equal(0, l.Total(new { param = "Length", op = ">", value = "ten" }));
                Assert.Equal(0, l.Total(new { param = "Comments", op = ">", value = "0" }));     // text that isn't a number
                // Every where clause must hold: both pipes have "return" comments, and only 102 is
                // also shorter than 15.
                Assert.Equal(new[] { "102" }, Ids(l.Ok("get_elements", new { category = "Pipes", where = new object[] {
                    new { param = "Comments", value = "return" }, new { param = "Length", op = "<", value = "15" } } })));
            }
        }
    }
}
