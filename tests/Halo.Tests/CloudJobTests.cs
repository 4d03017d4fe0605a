using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Halo.Tests
{
    /// <summary>J2 cloud_model, J3 federated_refresh and the job's dialogs, failures and early close,
    /// each with its own cloud folder (REVIT_STANDIN_CLOUD) seeded from stubs/models/cloud-*.json.</summary>
    public class CloudJobTests : IDisposable
    {
        /// <summary>
        /// P is the project GUID and names the project subfolder; Fed is the federated model's
        /// GUID, stored as P/Fed.json.
        /// </summary>
        const string P = "11111111-1111-1111-1111-111111111111", Fed = "ffffffff-0000-0000-0000-000000000001";
        /// <summary>
        /// The project id is "b." followed by P, and the test looks for the saved model under P's
        /// folder.
        /// </summary>
        const string Ids = "account_id=b.22222222-2222-2222-2222-222222222222\nproject_id=b." + P + "\nfolder_id=urn:folder:1\n";

        /// <summary>
        /// Eight hex characters of a new GUID give each test object its own folder; nothing creates
        /// it here.
        /// </summary>
        readonly string _cloud = Path.Combine(Path.GetTempPath(), "halo-cloud-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>
        /// Errors are swallowed because the folder may never have been created, in which case
        /// Directory.Delete throws.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_cloud, true); } catch { } }

        Dictionary<string, string> Env()
        {
            return new Dictionary<string, string> { { "REVIT_STANDIN_USER", "kim.lee" }, { "REVIT_STANDIN_CLOUD", _cloud } };
        }

        /// <summary>
        /// Cloud models live at &lt;cloud&gt;/&lt;project guid&gt;/&lt;model guid&gt;.json.
        /// </summary>
        string CloudFile(string model) { return Path.Combine(_cloud, P, model + ".json"); }

        // The federated model and the cloud models its links point at: Arch (…01) and MEP (…03),
        // and Arch's new version (…11) named in relink.
        string Federated(bool withMep)
        {
            Directory.CreateDirectory(Path.Combine(_cloud, P));
            // File.Copy without overwrite throws if the target exists, so Federated can run only
            // once per test object.
            File.Copy(RevitProcess.Model("cloud-federated.json"), CloudFile(Fed));
            // With withMep false the …03 file is never written, so the MEP link can't resolve.
            foreach (string m in withMep ? new[] { "01", "03", "11" } : new[] { "01", "11" })
                File.Copy(RevitProcess.Model("cloud-link.json"), CloudFile("aaaaaaaa-0000-0000-0000-0000000000" + m));
            // The relink value is link name, project GUID and new model GUID, joined by '|'.
            return "type=federated_refresh\nproject_guid=" + P + "\nmodel_guid=" + Fed + "\nmodel_name=Federated\nrelink=Arch|" + P + "|aaaaaaaa-0000-0000-0000-000000000011\n";
        }

        [Fact]
        public void CloudModelSavesALocalModelAsANewWorksharedCloudModel()
        {
            // The result detail reports an upgrade from 2022 to 2024 and a urn built from P and
            // the new model's file name.
            var r = RevitProcess.Result(RevitProcess.Job("type=cloud_model\nfile=" + RevitProcess.Model("cloud-local.json") + "\nmodel_name=Clinic L1\n" + Ids, Env()));
            // Single() asserts that exactly one file was written to the project folder; its name
            // without extension is the model id in the urn.
            string saved = Directory.GetFiles(Path.Combine(_cloud, P)).Single();
            Assert.Equal("ok", r[0]);
            Assert.Equal("urn=urn:standin-cloud:" + P + ":" + Path.GetFileNameWithoutExtension(saved) + ";revit=2024;upgraded_from=2022", r[2]);
            var m = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(saved));
            Assert.True((bool)m["workshared"]);
            Assert.Equal(new[] { "Basic Wall", "Single Flush" }, m["elements"].Select(e => (string)e["name"]));
        }

        [Fact]
        public void CloudModelDetachesAWorksharedModelAndSyncsIt()
        {
            // output collects console text up to "Revit closed"; Job returns the progress text.
            string output = "";
            string progress = RevitProcess.Job("type=cloud_model\nfile=" + RevitProcess.Model("cloud-workshared.json") + "\n" + Ids, Env(),
                p => output = p.WaitFor("Revit closed"));
            Assert.Contains("Opened Clinic Central (detached)", output);
            Assert.Contains("Synchronized cloud-workshared with central, relinquishing everything", output);
            // Progress lines are tab-separated: a kind such as STEP or LOG, then the step name and
            // its text.
            Assert.Contains("\tSTEP\tSyncing\t", progress);
            Assert.Equal("ok", RevitProcess.Result(progress)[0]);
        }

        [Fact]
        public void FederatedRefreshRelinksReloadsLeavesUnloadedAndSyncs()
        {
            var r = RevitProcess.Result(RevitProcess.Job(Federated(true), Env()));
            // The detail counts one link relinked, one reloaded and one left unloaded, and the
            // message's 3 matches links=3.
            Assert.Equal(new[] { "ok", "Federated synced with 3 links loaded", "links=3;relinked=1;reloaded=1;unloaded=1;skipped=0" }, r);
            // Link elements are the ones with a "link" object, taken in file order.
            var links = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(CloudFile(Fed)))["elements"].Where(e => e["link"] != null).ToList();
            Assert.Equal("aaaaaaaa-0000-0000-0000-000000000011", (string)links[0]["link"]["model"]);
            Assert.True((bool)links[1]["link"]["unloaded"]);
        }

        [Fact]
        public void AMissingLinkIsAnsweredAtTheDialogFailuresAreHandledAndNothingIsSynced()
        {
            string output = "", before;
            string ticket = Federated(false);
            before = File.ReadAllText(CloudFile(Fed));
            string progress = RevitProcess.Job(ticket, Env(), p => output = p.WaitFor("Revit closed"));

            // The unresolved-references dialog is answered without a user; the console shows the
            // button chosen.
            Assert.Contains("\tLOG\tRevit dialog 'TaskDialog_Unresolved_References' answered automatically: Revit couldn't find or read these linked files: MEP.rvt", progress);
            Assert.Contains("-> the add-in answered CommandLink2", output);
            // The repathed link's resolvable error is resolved and logged; the MEP link's warning deleted.
            Assert.Contains("\tLOG\tRevit failure: Arch's levels were moved to match the host", progress);
            Assert.Contains("Error: Arch's levels were moved to match the host -> resolved", output);
            Assert.Contains("Warning: MEP has duplicate instances in the same place -> deleted", output);
            // Only status and message are checked; Take(2) leaves out the detail.
            Assert.Equal(new[] { "failed", "These links didn't load, so the federated model wasn't synced: MEP.rvt (NotFound)" }, RevitProcess.Result(progress).Take(2));
            // An unchanged federated file shows that the failed job wrote nothing.
            Assert.Equal(before, File.ReadAllText(CloudFile(Fed)));
        }

        [Fact]
        public void RevitClosedBeforeTheJobFinished()
        {
            // Sending quit while the job runs makes Revit close first, and the detail comes back
            // empty.
            string progress = RevitProcess.Job(Federated(true), Env(), p => p.Send("quit"));
            Assert.Equal(new[] { "failed", "Revit closed before the job finished", "" }, RevitProcess.Result(progress));
        }
    }
}
