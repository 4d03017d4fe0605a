/*
 * Runs model_health, spool_export and revit_query job tickets through a separate Revit process and
 * checks the RESULT fields and the JSON file each job writes. Run seeds three sample model files
 * into that process's cloud folder under one project, gives the job its own temp folder, and waits
 * until the add-in reports saving a copy there. After Revit exits it checks that the copy folder
 * is gone and parses the output file. The only state between Run and Dispose is _dir, which xUnit
 * gives each test fresh because it builds a new instance per test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Halo.Tests
{
    /// <summary>J4 model_health, J5 spool_export, J6 revit_query: each reads a separate copy of a
    /// cloud model (stubs/models/read-*.json seeded into the stand-in's cloud).</summary>
    public class ReadJobTests : IDisposable
    {
        /// <summary>
        /// Project id that all three models are seeded under; Model and the models= entries pass
        /// the same id, so a model is found only if it was seeded here.
        /// </summary>
        const string Project = "4b1d5c3e-0000-4000-8000-00000000a001";
        /// <summary>
        /// Three cloud model ids, each bound in Run to one read-*.json file; a test picks its model
        /// by which id it puts in the ticket.
        /// </summary>
        const string Plant = "4b1d5c3e-0000-4000-8000-0000000000b1", Arch = "4b1d5c3e-0000-4000-8000-0000000000b2", Rules = "4b1d5c3e-0000-4000-8000-0000000000b3";

        /// <summary>
        /// Per-instance folder with an 8-hex-digit random suffix, holding the job's tmp folder and
        /// out.json.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "halo-read-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>
        /// Recursive delete with every exception swallowed, so cleanup can't fail a test whose
        /// asserts already passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>Runs the ticket signed in, with the three sample models in the cloud and a
        /// temp folder of its own; returns the RESULT fields and the file the job wrote.</summary>
        string[] Run(string ticket, string outKey, out JToken written)
        {
            // tmp becomes the job's TMPDIR; outPath is where the ticket tells the job to write its
            // JSON.
            string tmp = Path.Combine(_dir, "tmp"), outPath = Path.Combine(_dir, "out.json");
            Directory.CreateDirectory(tmp);
            // The SeedCloud delegates combine with + into one multicast action, so all three files
            // land in cloud/Project/<model id>.json before Revit starts.
            var seed = RevitProcess.SeedCloud(Project, Plant, RevitProcess.Model("read-plant.json"))
                + RevitProcess.SeedCloud(Project, Arch, RevitProcess.Model("read-arch.json"))
                + RevitProcess.SeedCloud(Project, Rules, RevitProcess.Model("read-rules.json"));
            // The ticket gains a line such as "health=<_dir>/out.json"; the during callback blocks
            // until the add-in prints that it saved a copy into tmp/Halo-copies, proving the copy
            // went under the TMPDIR given here.
            string progress = RevitProcess.Job(ticket + "\n" + outKey + "=" + outPath + "\n",
                new Dictionary<string, string> { { "REVIT_STANDIN_USER", "kim.lee" }, { "TMPDIR", tmp } },
                r => r.WaitFor(" (Halo copy) as " + Path.Combine(tmp, "Halo-copies")), seed);
            // Every copy was deleted with its folder.
            Assert.False(Directory.Exists(Path.Combine(tmp, "Halo-copies")));
            // health jobs write an array of rows, the other jobs an object, so the caller indexes
            // it accordingly.
            written = JToken.Parse(File.ReadAllText(outPath));
            return RevitProcess.Result(progress);
        }

        static string Model(string guid, string name) { return "project_guid=" + Project + "\nmodel_guid=" + guid + "\nmodel_name=" + name; }

        /// <summary>
        /// One readable model and one id that was never seeded: the job goes on past the failure
        /// and still finishes ok.
        /// </summary>
        [Fact]
        public void ModelHealthChecksEachModelAndRowsTheOneThatCantBeRead()
        {
            JToken health;
            // models= holds ';'-separated entries, each id|name|project|model.
            var r = Run("type=model_health\nmodels=p1|Plant Room|" + Project + "|" + Plant + ";x9|Gone|" + Project + "|4b1d5c3e-0000-4000-8000-0000000000ff", "health", out health);
            // Status stays "ok" with one of two models checked; details count checked=1 and
            // models=2.
            Assert.Equal(new[] { "ok", "Checked 1 of 2 models", "checked=1;models=2" }, r);

            // Rows keep ticket order, so row 0 is p1 and row 1 is x9.
            var row = health[0];
            Assert.Equal("p1", (string)row["id"]);
            Assert.True((bool)row["ok"]);
            Assert.Equal(3, (int)row["warnings"]);
            // top_warnings groups warnings by text with a count n; this group holds 2 of the 3
            // warnings.
            Assert.Equal("Elements have duplicate 'Mark' values.", (string)row["top_warnings"][0]["text"]);
            Assert.Equal(2, (int)row["top_warnings"][0]["n"]);
            var counts = new[] { "views", "unplaced_views", "sheets", "links", "links_loaded", "links_missing", "cad_imported", "cad_linked", "families", "inplace_families", "model_groups", "detail_groups", "worksets" };
            // Keys and expected values pair by position, e.g. views=4, unplaced_views=2,
            // worksets=2.
            Assert.Equal(new[] { 4, 2, 1, 2, 1, 1, 1, 1, 2, 1, 1, 1, 2 }, counts.Select(k => (int)row[k]));
            // Each link prints as state then where: the loaded link first, then the missing one
            // with its local path.
            Assert.Equal(new[] { "loaded ACC", @"missing C:\Projects\Old Survey.rvt" }, row["link_list"].Select(l => l["state"] + " " + l["where"]));
            var heavy = row["heavy"];
            Assert.Equal(3, (int)heavy["categories"].First(c => (string)c["name"] == "MEP Fabrication Pipework")["n"]);
            Assert.Equal(1, (int)heavy["directshapes"]);
            Assert.Equal(3, (int)heavy["purgeable"]);   // the link type with no instance and the two group types
            Assert.Equal(2, heavy["imports"].Count());

            // The unreadable model still gets a row, with ok false and an error text instead of
            // counts.
            Assert.False((bool)health[1]["ok"]);
            Assert.Contains("isn't in project", (string)health[1]["error"]);
        }

        [Fact]
        public void ModelHealthCountsOnlyViewsThatCouldGoOnASheetAndOrdersLinkStates()
        {
            JToken health;
            // A single-entry models list on the Rules model, which holds the edge cases for view
            // and link counting.
            Run("type=model_health\nmodels=r|Rules|" + Project + "|" + Rules, "health", out health);
            var row = health[0];
            // Counted: the placed plan and schedule, the unplaced 3D view, schedule and legend.
            // Left out: the template, the revision and keynote schedules, the browser, the view
            // that can't be printed; the sheet is a sheet.
            Assert.Equal(new[] { 5, 3, 1 }, new[] { "views", "unplaced_views", "sheets" }.Select(k => (int)row[k]));
            // Loaded wins wherever the link is, then ACC, then a network path, then unloaded; the
            // nested link isn't listed.
            Assert.Equal(new[] { "loaded", "acc", "network", "unloaded", "missing" }, row["link_list"].Select(l => (string)l["state"]));
            // links=5 matches the five listed states; the acc and unloaded links have no count key
            // checked here.
            Assert.Equal(new[] { 5, 1, 1, 1 }, new[] { "links", "links_loaded", "links_network", "links_missing" }.Select(k => (int)row[k]));
        }

        [Fact]
        public void SpoolExportWritesEveryPartAndTheCoordinationViewColours()
        {
            JToken file;
            // A single-model ticket on Plant Room written to the "spools" output key.
            var r = Run("type=spool_export\n" + Model(Plant, "Plant Room"), "spools", out file);
            // unspooled=1 is the fourth part, whose spool is empty; it still counts among the 4
            // parts.
            Assert.Equal(new[] { "ok", "Read 4 parts in 1 spools from Plant Room", "parts=4;spools=1;unspooled=1" }, r);
            var parts = file["parts"];
            // An unspooled part carries "" as spool rather than no value.
            Assert.Equal(new[] { "CW-1", "CW-1", "CW-1", "" }, parts.Select(p => (string)p["spool"]));

            var pipe = parts[0];
            // Keys and expected strings pair by position.
            Assert.Equal(new[] { "1", "Domestic Cold Water", "DCW", "Type L Copper", "MEP Fabrication Pipework", "Copper: Type L", "Level 1", "ASM-1" },
                new[] { "item", "service", "svc", "name", "fam", "material", "level", "assembly" }.Select(k => (string)pipe[k]));
            // cl_len 120 fits the 10' - 0" Length parameter read in inches.
            Assert.Equal(120, (double)pipe["cl_len"]);
            Assert.Equal(new[] { 0.0, 0, 120 }, pipe["origin"].Select(x => (double)x));
            // Each connector prints as end type, r and linked: both ends have r 1, only the Sweat
            // end is linked.
            Assert.Equal(new[] { "Sweat 1 True", "Grooved 1 False" }, pipe["conns"].Select(c => c["end"] + " " + c["r"] + " " + c["linked"]));
            Assert.Equal("10' - 0\"", (string)pipe["params"]["Length"]);
            // A box: six faces of 7 x 7 squares at the first level of detail. The second pipe adds
            // a mesh triangle to its instance's box.
            Assert.Equal(6 * 98, pipe["mesh"]["f"].Count() / 3);
            Assert.Equal(6 * 98 + 1, parts[1]["mesh"]["f"].Count() / 3);
            // v is flat x,y,z triples, so the vertex count must equal the highest index in f plus
            // one.
            Assert.Equal(pipe["mesh"]["f"].Max(i => (int)i) + 1, pipe["mesh"]["v"].Count() / 3);

            var hanger = parts[2];
            // The hanger's rods list holds two lengths, 30 and 36, and the hanger carries no mesh.
            Assert.Equal(new[] { 30.0, 36 }, hanger["rods"].Select(x => (double)x));
            Assert.Null(hanger["mesh"]);
            Assert.Null(parts[3]["mesh"]);
            Assert.Equal("", (string)parts[3]["material"]);

            // Assert.Single fails unless exactly one filter colour entry was written.
            var colour = Assert.Single(file["filter_colors"]);
            Assert.Equal(new[] { "DCW Service", "Coordination 3D", "#0070c0", "#9dc3e6" }, new[] { "filter", "view", "line", "surface" }.Select(k => (string)colour[k]));
            Assert.Equal(new[] { "Domestic Cold Water", "DCW", "temp" }, colour["rules"].Select(x => (string)x));
        }

        [Fact]
        public void SpoolExportMeshFallsBackToACoarserLevelPastTheTriangleCap()
        {
            JToken file;
            // Worked numbers: 35 x 6 x 98 = 20580 triangles is over 20000, while 5 x 5 squares
            // give 50 triangles a face and 35 x 6 x 50 = 10500.
            Run("type=spool_export\n" + Model(Rules, "Rules"), "spools", out file);
            // 35 boxes: 35 x 6 x 98 triangles at 0.6 is past the 20000 cap; at 0.35 each face is
            // 5 x 5 squares.
            Assert.Equal(35 * 6 * 50, file["parts"][0]["mesh"]["f"].Count() / 3);
        }

        [Fact]
        public void SpoolExportOfAModelWithoutFabricationPartsFails()
        {
            JToken file;
            var r = Run("type=spool_export\n" + Model(Arch, "Arch"), "spools", out file);
            // The job reports failed, but the counts are still written as zeros.
            Assert.Equal(new[] { "failed", "Arch has no fabrication parts", "parts=0;spools=0;unspooled=0" }, r);
            // The output file is written even on failure, with an empty parts list.
            Assert.Empty(file["parts"]);
        }

        [Fact]
        public void RevitQueryAnswersEachQuestion()
        {
            JToken file;
            // queries= is ';'-separated; an entry can carry '|' arguments, as elements|pipe|5
            // does, and "nonsense" is an unknown question.
            var r = Run("type=revit_query\n" + Model(Plant, "Plant Room") + "\nqueries=views;filters;elements|pipe|5;params;fabrication;nonsense", "out", out file);
            // The unknown question counts among the 6 answered and does not fail the job.
            Assert.Equal(new[] { "ok", "Answered 6 questions about Plant Room", "answers=6" }, r);
            // Answers come back in query order, so a[0] is views and a[5] is nonsense.
            var a = file["answers"].Select(x => x["answer"]).ToList();
            Assert.Equal(6, a.Count);

            var plan = a[0].First(v => (string)v["name"] == "Level 1 - Mechanical");
            Assert.Equal(new[] { "Mech Template", "Mechanical", "HVAC", "Fine", "Level 1" }, new[] { "template", "discipline", "sub_discipline", "detail", "level" }.Select(k => (string)plan[k]));
            // Single fails unless the view has exactly one filter, here one applied through its
            // template, which "from" names.
            var fromTemplate = plan["filters"].Single();
            Assert.Equal("template Mech Template", (string)fromTemplate["from"]);
            // Compact serialization compares the override keys and their order as well as the
            // values.
            Assert.Equal("{\"line\":\"#ff0000\",\"line_weight\":5,\"halftone\":true}", fromTemplate["overrides"].ToString(Newtonsoft.Json.Formatting.None));
            // The filter's "and" holds three rule groups; each is serialized as an array and
            // joined with '|'.
            Assert.Equal("[{\"param\":\"Length\",\"op\":\"NumericGreater\",\"value\":\"5\"}]|[{\"param\":\"Zone\",\"op\":\"NumericEquals\",\"value\":\"2\"}]|[{\"param\":\"Type\",\"op\":\"NumericEquals\",\"value\":\"Default\"}]",
                string.Join("|", fromTemplate["filter"]["rules"]["and"].Select(x => x.ToString(Newtonsoft.Json.Formatting.None))));

            var dcw = a[1].First(f => (string)f["def"]["name"] == "DCW Service");
            Assert.Equal(new[] { "MEP Fabrication Pipework", "Pipes" }, dcw["def"]["categories"].Select(x => (string)x));
            // Path into a nested rule tree: the second "or" branch, its second "and" group, first
            // rule, whose op is negated.
            Assert.Equal("not StringContains", (string)dcw["def"]["rules"]["or"][1]["and"][1][0]["op"]);
            Assert.Equal("Coordination 3D", (string)dcw["used"].Single()["view"]);

            // Element ids come back as strings.
            Assert.Equal(new[] { "12", "2001", "2002", "2004" }, a[2].Select(e => (string)e["id"]));
            // params answers are keyed by category, then parameter name, with values as strings in
            // the order given.
            Assert.Equal(new[] { "2", "1" }, a[3]["MEP Fabrication Pipework"]["Zone"].Select(x => (string)x));
            Assert.Equal(new[] { 2, 1, 1 }, a[4].Select(k => (int)k["count"]));
            // An unknown question answers with a plain string naming the known questions instead
            // of an error.
            Assert.Equal("Halo's add-in doesn't know the question 'nonsense' (views, filters, elements, params, fabrication)", (string)a[5]);
        }
    }
}
