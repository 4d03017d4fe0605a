using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Fabrication;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace SelreRel
{
    /// <summary>
    /// The add-in. Without a job file it builds the spool loader's UI and starts the link to
    /// the desktop app. With one (HALO_JOB), it runs that job once Revit is idle: a sign-in
    /// test, saving a model as a cloud model, refreshing a federated model's links, a health
    /// check, a spool export or model queries. Each step is reported to a progress file, and
    /// Revit is then asked to exit.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    public class App : IExternalApplication
    {
        Dictionary<string, string> _ticket;
        string _progress;
        bool _started;
        bool _done;
        bool _exitPosted;
        int _dialogs;

        public Result OnStartup(UIControlledApplication app)
        {
            // With a job file this is the worker. Without one, show the spool loader.
            string jobPath = Environment.GetEnvironmentVariable("HALO_JOB");
            // A missing file counts the same as no variable: Revit starts normally with the UI and
            // the desktop link.
            if (string.IsNullOrEmpty(jobPath) || !File.Exists(jobPath))
            {
                try
                {
                    SpoolUi.Build(app, System.Reflection.Assembly.GetExecutingAssembly().Location);
                    app.ViewActivated += (s, e) => SpoolUi.ShowState(e.CurrentActiveView);
                }
                catch { /* a UI problem shouldn't stop Revit starting */ }

                // Start listening to the desktop app.
                Link.Start(app);
                return Result.Succeeded;
            }

            try
            {
                _ticket = ReadTicket(jobPath);
                // By default progress goes next to the job file, as <job>.progress.txt.
                _progress = Get("progress", Path.ChangeExtension(jobPath, ".progress.txt"));
                Write("LOG", "Halo add-in loaded in Revit " + app.ControlledApplication.VersionNumber
                    + " (" + app.ControlledApplication.VersionBuild + ")");

                // Answer Revit's dialogs and failures as they happen, so a popup can't hold up
                // the job or the exit.
                app.DialogBoxShowing += OnDialog;
                // Failures come from the application, not the UI, so this handler is on
                // ControlledApplication.
                app.ControlledApplication.FailuresProcessing += OnFailures;

                // The job itself runs once Revit is idle.
                app.Idling += OnIdling;
            }
            catch (Exception ex)
            {
                // With no ticket, Get falls back to defaults, and _progress may still be null, in
                // which case this line is dropped. The catch keeps Revit starting anyway.
                try { Write("RESULT", "failed", "The Halo add-in couldn't read the job: " + ex.Message, ""); }
                catch { }
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            Link.Stop();

            // A job that hasn't finished by now has failed.
            if (_ticket != null && !_done)
            {
                try { Write("RESULT", "failed", "Revit closed before the job finished", ""); }
                catch { }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Do the work once Revit reports idle, which is after the start-up dialogs.
        /// </summary>
        void OnIdling(object sender, IdlingEventArgs e)
        {
            var uiapp = sender as UIApplication;
            if (uiapp == null) return;

            // Once the job is done, ask Revit to exit, once.
            if (_done)
            {
                // The flag is set before posting, so the exit command is posted at most once, even
                // if posting throws.
                if (!_exitPosted)
                {
                    _exitPosted = true;
                    try
                    {
                        uiapp.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.ExitRevit));
                    }
                    catch (Exception ex)
                    {
                        Write("LOG", "Couldn't ask Revit to close: " + ex.Message);
                    }
                }
                return;
            }

            // Idling fires over and over. This flag makes the job run once; _done is only set
            // afterwards, in finally.
            if (_started) return;
            _started = true;

            string type = Get("type", "");
            try
            {
                if (type == "revit_test") RunTest(uiapp);
                else if (type == "cloud_model") RunCloudModel(uiapp);
                else if (type == "federated_refresh") RunFederatedRefresh(uiapp);
                else if (type == "model_health") RunHealth(uiapp);
                else if (type == "spool_export") RunSpoolExport(uiapp);
                else if (type == "revit_query") RunQuery(uiapp);
                else Write("RESULT", "failed", "This add-in doesn't know the job type '" + type + "'", "");
            }
            catch (Exception ex)
            {
                LogException("The " + type + " job", ex);
                // The exception's type name goes in the details field, so the reader can tell
                // kinds of failure apart without parsing the message.
                Write("RESULT", "failed", Clean(ex.Message), "error=" + ex.GetType().Name);
            }
            finally
            {
                // Leave nothing behind: no model left open, no copies of models in the temp
                // folder.
                CloseAll(uiapp.Application);
                try
                {
                    // Every separate copy lives under this folder, so removing it clears copies
                    // left by any job that failed before deleting its own.
                    Directory.Delete(Path.Combine(Path.GetTempPath(), "Halo-copies"), true);
                }
                catch { }
                // Set last, so the next Idling posts the exit only after cleanup, and OnShutdown
                // doesn't report a finished job as failed.
                _done = true;
            }
        }

        // ------------------------------------------------------------------ the jobs

        void RunTest(UIApplication uiapp)
        {
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;

            Write("STEP", "Revit started", "Revit " + app.VersionNumber + " · build " + app.VersionBuild);

            string username = "";
            try { username = app.Username; } catch { }
            bool signedIn = false;
            // IsLoggedIn is static and can throw on some setups. Any failure reads as not signed
            // in.
            try { signedIn = Autodesk.Revit.ApplicationServices.Application.IsLoggedIn; } catch { }

            Write("STEP", "Autodesk sign-in",
                signedIn ? "Signed in" + (username != "" ? " as " + username : "") : "Not signed in to Autodesk in Revit");

            // Only the sign-in state decides the result; Revit having opened is reported as a step
            // either way.
            Write("RESULT", signedIn ? "ok" : "failed",
                signedIn
                    ? "Revit " + app.VersionNumber + " works with Halo"
                    : "Revit opened, but it isn't signed in to Autodesk. Open Revit once and sign in.",
                "version=" + app.VersionNumber + ";build=" + app.VersionBuild + ";user=" + username
                    + ";signed_in=" + (signedIn ? "1" : "0"));
        }

        void RunCloudModel(UIApplication uiapp)
        {
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;

            string file = Get("file", "");
            string modelName = Get("model_name", Path.GetFileNameWithoutExtension(file));
            Guid accountId = ParseGuid(Get("account_id", ""));
            Guid projectId = ParseGuid(Get("project_id", ""));
            string folderId = Get("folder_id", "");

            if (!File.Exists(file)) throw new Exception("The model file isn't there: " + file);
            // A folder id is a string, so empty is its missing value. The two GUIDs are missing
            // when ParseGuid gave Guid.Empty.
            if (accountId == Guid.Empty || projectId == Guid.Empty || folderId == "")
                throw new Exception("The job is missing the ACC account, project or folder");

            if (!Autodesk.Revit.ApplicationServices.Application.IsLoggedIn)
                throw new Exception("Revit isn't signed in to Autodesk on this PC");

            // Which Revit saved this model, so the page can say what happened to it.
            BasicFileInfo info = BasicFileInfo.Extract(file);
            string savedIn = "";
            try { savedIn = info.Format; } catch { }

            Write("STEP", "Opening the model",
                Path.GetFileName(file)
                + (savedIn != "" ? " · saved in Revit " + savedIn : "")
                + (savedIn != "" && savedIn != app.VersionNumber ? " · upgrading to " + app.VersionNumber : "")
                + (info.IsWorkshared ? " · detaching from central" : ""));

            OpenOptions opts = new OpenOptions();
            // A workshared file is detached, keeping its worksets, so it is saved to the cloud as
            // a new model and not tied to its old central.
            if (info.IsWorkshared) opts.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
            opts.Audit = false;

            Document doc = app.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(file), opts);
            if (doc == null) throw new Exception("Revit didn't open the model");
            Write("DETAIL", "Opened · " + (doc.IsWorkshared ? "workshared" : "not workshared yet"));

            // Save it up to Autodesk Construction Cloud.
            Write("STEP", "Saving as a cloud model", modelName + " → ACC folder");

            // From here the open document is the cloud model. Everything after this point acts on
            // ACC, not on the local file.
            doc.SaveAsCloudModel(accountId, projectId, folderId, modelName);

            if (!doc.IsWorkshared)
            {
                Write("STEP", "Turning on worksharing", "Cloud worksharing");
                // EnableCloudWorksharing is only called once Revit confirms it can be. Otherwise
                // the job fails with Revit's answer.
                if (!doc.CanEnableCloudWorksharing())
                    throw new Exception("Revit says cloud worksharing can't be turned on for this model");
                doc.EnableCloudWorksharing();
            }
            else
            {
                // Already workshared, so sync it to ACC, relinquishing everything.
                Write("STEP", "Syncing", "Relinquishing everything");
                SynchronizeWithCentralOptions sopts = new SynchronizeWithCentralOptions();
                // With `true`, everything is relinquished, so no element or workset stays borrowed
                // by this machine after the job.
                sopts.SetRelinquishOptions(new RelinquishOptions(true));
                sopts.SaveLocalBefore = true;
                sopts.SaveLocalAfter = true;
                sopts.Comment = "Saved as a cloud model by Northwind Fabrication";

                try { doc.SynchronizeWithCentral(new TransactWithCentralOptions(), sopts); }
                catch (Exception ex)
                {
                    // The model's a cloud model already; a first sync that can't complete isn't a
                    // reason to call the whole job failed.
                    Write("LOG", "The cloud model is saved, but the first sync didn't work: " + Clean(ex.Message));
                }
            }

            string urn = "";
            // A missing URN leaves "urn=" empty in the result, which still reports ok.
            try { urn = doc.GetCloudModelUrn(); } catch { }

            // Close without saving: the cloud model is already saved.
            doc.Close(false);
            Write("RESULT", "ok", modelName + " is now a cloud model in ACC",
                "urn=" + urn + ";revit=" + app.VersionNumber + ";upgraded_from=" + savedIn);
        }

        /// <summary>
        /// Reload every link in a federated cloud model and sync it to ACC.
        ///
        /// A link named in the job's relink list is repathed to the cloud model given for it
        /// (ModelPathUtils.ConvertCloudGUIDsToCloudPath); a link that's unloaded is left that
        /// way; every other link is reloaded.
        ///
        /// A link on a closed workset comes up unloaded, so if any are found the model is
        /// reopened with those worksets open. Links whose workset is still closed after that
        /// are skipped and named.
        /// </summary>
        void RunFederatedRefresh(UIApplication uiapp)
        {
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;

            if (!Autodesk.Revit.ApplicationServices.Application.IsLoggedIn)
                throw new Exception("Revit isn't signed in to Autodesk on this PC");

            string region = Get("region", "US");
            Guid projectGuid = ParseGuid(Get("project_guid", ""));
            Guid modelGuid = ParseGuid(Get("model_guid", ""));
            string modelName = Get("model_name", "the federated model");
            if (projectGuid == Guid.Empty || modelGuid == Guid.Empty)
                throw new Exception("The job is missing the federated model's cloud IDs");

            // From OLD link name to the new version of it. Parsed up here, so a bad relink
            // fails before Revit has opened anything.
            Dictionary<string, Tuple<Guid, Guid>> relink = new Dictionary<string, Tuple<Guid, Guid>>(StringComparer.OrdinalIgnoreCase);
            // Each item is "old name|project guid|model guid". Items without exactly three fields
            // or with a blank name are ignored. Names match case-insensitively.
            foreach (string item in Get("relink", "").Split(';'))
            {
                string[] p = item.Split('|');
                if (p.Length == 3 && p[0].Trim() != "")
                    relink[p[0].Trim()] = Tuple.Create(ParseGuid(p[1]), ParseGuid(p[2]));
            }

            Write("STEP", "Opening the federated model", modelName + " from ACC");
            ModelPath mp = ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, projectGuid, modelGuid);

            // The first open asks for no extra worksets, and it is used to find out which link
            // worksets came up closed.
            Document doc = OpenFederated(app, mp, new List<WorksetId>());
            if (doc == null) throw new Exception("Revit didn't open the federated model");

            // Reopen with whichever link worksets came up closed.
            List<WorksetId> closedWorksets = ClosedLinkWorksets(doc);
            List<WorksetId> stillClosed = new List<WorksetId>();
            if (closedWorksets.Count > 0)
            {
                Write("DETAIL", "Opening the links' worksets",
                    string.Join(", ", closedWorksets.Select(id => WorksetName(doc, id))));

                // Worksets can't be opened on a document that's already open, so it is closed
                // unsaved and opened again.
                doc.Close(false);
                doc = OpenFederated(app, mp, closedWorksets);
                if (doc == null) throw new Exception("Revit didn't open the federated model");

                // Only worksets still closed after the reopen matter from here. If nothing was
                // closed at first, this stays empty, and no links are skipped.
                stillClosed = ClosedLinkWorksets(doc);
            }

            // Links on a workset that's still closed are skipped and named.
            string notReloaded = "";
            // Nested links belong to another model and can't be reloaded from here, so they are
            // ignored in every count.
            HashSet<ElementId> excluded = new HashSet<ElementId>(
                new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType))
                    .Cast<RevitLinkType>()
                    .Where(t => !t.IsNestedLink && stillClosed.Contains(t.WorksetId))
                    .Select(t => t.Id));

            if (excluded.Count > 0)
            {
                var names = excluded.Select(id => doc.GetElement(id))
                    .Cast<RevitLinkType>()
                    .Select(t => t.Name + " (workset " + WorksetName(doc, t.WorksetId) + ")");

                Write("LOG", "Revit kept these link worksets closed, so these links weren't reloaded: " + string.Join(", ", names));
                notReloaded = ". Not reloaded (workset stays closed in Revit): " + string.Join(", ", names);
            }

            List<RevitLinkType> links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>().Where(t => !t.IsNestedLink).ToList();

            // Links the user has deliberately unloaded are left as they are, rather than
            // treated as a failure to load.
            HashSet<ElementId> left = new HashSet<ElementId>();
            int relinked = 0, reloaded = 0;

            Write("STEP", "Updating links", links.Count + " link" + (links.Count == 1 ? "" : "s"));

            foreach (RevitLinkType link in links)
            {
                if (excluded.Contains(link.Id)) continue;
                // The relink key is the link's name without extension, so "Arch.rvt" matches a
                // relink entry "Arch".
                string key = Path.GetFileNameWithoutExtension(link.Name ?? "");
                Tuple<Guid, Guid> ids;

                // A link is repathed only when both of its GUIDs parsed. A repath is counted even
                // when its load result isn't success; the status check below catches that.
                if (relink.TryGetValue(key, out ids) && ids.Item1 != Guid.Empty && ids.Item2 != Guid.Empty)
                {
                    Write("DETAIL", "Repathing " + link.Name + " to the new cloud model");
                    LinkLoadResult rep = link.LoadFrom(
                        ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, ids.Item1, ids.Item2),
                        new WorksetConfiguration());
                    Write("LOG", "Repathed " + link.Name + ": " + rep.LoadResult);
                    relinked++;
                }
                else if (link.GetLinkedFileStatus() == LinkedFileStatus.Unloaded)
                {
                    left.Add(link.Id);
                    Write("LOG", link.Name + " is unloaded in this model, so it was left that way");
                }
                else
                {
                    Write("DETAIL", "Reloading " + link.Name);
                    LinkLoadResult res = link.Reload();
                    Write("LOG", "Reloaded " + link.Name + ": " + res.LoadResult);
                    reloaded++;
                }
            }

            // Everything that was left unloaded on purpose doesn't count as a failure to load.
            List<string> failed = new List<string>();
            // This pass reads each link's status after all the loads. Any link that should be
            // loaded and isn't stops the job before the sync, so a broken federated model is never
            // pushed to ACC.
            foreach (RevitLinkType link in links)
            {
                if (left.Contains(link.Id) || excluded.Contains(link.Id)) continue;
                LinkedFileStatus status = link.GetLinkedFileStatus();
                if (status != LinkedFileStatus.Loaded) failed.Add(link.Name + " (" + status + ")");
            }
            if (failed.Count > 0)
                throw new Exception("These links didn't load, so the federated model wasn't synced: " + string.Join(", ", failed));

            // Sync, relinquishing everything.
            Write("STEP", "Syncing", "Relinquishing everything");
            SynchronizeWithCentralOptions opts = new SynchronizeWithCentralOptions();
            opts.SetRelinquishOptions(new RelinquishOptions(true));
            opts.SaveLocalBefore = true;
            opts.SaveLocalAfter = true;
            opts.Comment = "Links refreshed by Northwind Fabrication";

            doc.SynchronizeWithCentral(new TransactWithCentralOptions(), opts);
            doc.Close(false);

            // The link count here includes links that were skipped or left unloaded. The details
            // field splits them out.
            Write("RESULT", "ok", modelName + " synced with " + links.Count + " link" + (links.Count == 1 ? "" : "s") + " loaded" + notReloaded,
                "links=" + links.Count + ";relinked=" + relinked + ";reloaded=" + reloaded + ";unloaded=" + left.Count + ";skipped=" + excluded.Count);
        }

        /// <summary>
        /// Open a federated cloud model. Its user worksets are looked up first and opened,
        /// along with any asked for. If they can't be listed, all worksets are closed except
        /// those asked for. If Revit refuses the open, it's tried once more, with only the
        /// worksets asked for open.
        /// </summary>
        Document OpenFederated(Autodesk.Revit.ApplicationServices.Application app, ModelPath mp, List<WorksetId> alsoOpen)
        {
            OpenOptions options = new OpenOptions();
            WorksetConfiguration config = null;

            try
            {
                // User worksets are read from the cloud model before opening, so they can be
                // opened by id. Any asked-for ids are added without duplicates.
                var all = WorksharingUtils.GetUserWorksetInfo(mp).Select(w => w.Id).ToList();
                if (all.Count > 0)
                {
                    config = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
                    config.Open(all.Union(alsoOpen).ToList());
                    Write("LOG", "Opening " + all.Count + " user worksets by id");
                }
            }
            catch (Exception ex)
            {
                Write("LOG", "Couldn't list the worksets before opening: " + Clean(ex.Message));
            }

            if (config == null)
            {
                // If the worksets couldn't be listed, or none were found, everything is closed
                // except the ids the caller asked for.
                config = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                if (alsoOpen.Count > 0) config.Open(alsoOpen);
            }

            options.SetOpenWorksetsConfiguration(config);
            options.Audit = false;

            try
            {
                // The default cloud callback decides what happens when the local cache of the
                // model is older than the cloud one.
                return app.OpenDocumentFile(mp, options, new DefaultOpenFromCloudCallback());
            }
            catch (Autodesk.Revit.Exceptions.InternalException ex)
            {
                Write("LOG", "Revit refused to open it (" + Clean(ex.Message) + "); trying again with all worksets open");
                OpenOptions retryOptions = new OpenOptions();
                WorksetConfiguration retryConfig = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                if (alsoOpen.Count > 0) retryConfig.Open(alsoOpen);
                retryOptions.SetOpenWorksetsConfiguration(retryConfig);
                retryOptions.Audit = false;
                return app.OpenDocumentFile(mp, retryOptions, new DefaultOpenFromCloudCallback());
            }
        }

        static List<WorksetId> ClosedLinkWorksets(Document doc)
        {
            List<WorksetId> ids = new List<WorksetId>();
            if (!doc.IsWorkshared) return ids;
            WorksetTable table = doc.GetWorksetTable();

            // Both link types and link instances are checked, because either can sit on a workset
            // the links need open.
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>().Where(t => !t.IsNestedLink)
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<Element>()))
            {
                WorksetId id = e.WorksetId;
                // Each workset id is listed once, and elements with no real workset are skipped.
                if (id == null || id == WorksetId.InvalidWorksetId || ids.Contains(id)) continue;
                Workset ws = table.GetWorkset(id);
                if (ws != null && !ws.IsOpen) ids.Add(id);
            }
            return ids;
        }

        static string WorksetName(Document doc, WorksetId id)
        {
            try
            {
                Workset ws = doc.GetWorksetTable().GetWorkset(id);
                // A workset the table doesn't know, or a lookup that throws, falls back to the raw
                // id text, so a log line can always be written.
                return ws != null ? ws.Name + " · " + ws.Kind : id.ToString();
            }
            catch { return id.ToString(); }
        }

        /// <summary>
        /// Get a model open for reading, without changing the live one.
        ///
        /// A model that isn't in the cloud is opened detached from its central. A cloud model
        /// is opened, then saved out as a separate copy on this PC, and only the copy is read.
        /// Either way all worksets are closed; the caller closes the document and deletes the
        /// copy.
        /// </summary>
        Document OpenSeparateCopy(Autodesk.Revit.ApplicationServices.Application app, ModelPath mp, string name, out string copy, out string how)
        {
            copy = null;

            // All worksets are closed in both branches, so reading a model never borrows or loads
            // more than it must.
            WorksetConfiguration worksets = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
            Document doc = null;

            if (!mp.CloudPath)
            {
                // Open it detached, leaving the central model and anyone's checkouts untouched.
                try
                {
                    OpenOptions o = new OpenOptions();
                    o.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                    o.SetOpenWorksetsConfiguration(worksets);
                    o.Audit = false;
                    doc = app.OpenDocumentFile(mp, o);
                }
                catch (Exception ex)
                {
                    LogException("Opening " + name + " detached", ex);
                    throw;
                }

                // Verify, rather than trust: "detached" should mean no central model behind it.
                if (doc.IsWorkshared && !doc.IsDetached)
                {
                    doc.Close(false);
                    throw new Exception("Revit opened the model attached to its central instead of detached, so Halo stopped without reading it");
                }
                how = "opened detached";
                return doc;
            }

            // A cloud model: open it, then save it out as a separate copy on this PC, and
            // read from the copy only.
            Write("DETAIL", name + ": opening, then saving a separate copy on this PC before reading");
            OpenOptions opts = new OpenOptions();
            opts.SetOpenWorksetsConfiguration(worksets);
            opts.Audit = false;
            try { doc = app.OpenDocumentFile(mp, opts, new DefaultOpenFromCloudCallback()); }
            catch (Exception ex) { LogException("Opening " + name + " from ACC", ex); throw; }
            if (doc == null) throw new Exception("Revit didn't open it");

            // Each copy gets its own eight-character random folder, so two copies of one model
            // never collide. DeleteCopy removes that whole folder.
            string dir = Path.Combine(Path.GetTempPath(), "Halo-copies", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            // Characters that Windows won't allow in file names become '_'. A null name is written
            // as "model".
            string clean = new string((name ?? "model").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            copy = Path.Combine(dir, clean + " (Halo copy).rvt");

            try
            {
                SaveAsOptions save = new SaveAsOptions();
                // A workshared document has to be saved as a central to be saved to a file path,
                // which is why SaveAsCentral is set. This copy stands alone and has no link to the
                // cloud model.
                save.OverwriteExistingFile = true;
                save.MaximumBackups = 1;
                if (doc.IsWorkshared)
                {
                    WorksharingSaveAsOptions ws = new WorksharingSaveAsOptions();
                    ws.SaveAsCentral = true;
                    save.SetWorksharingOptions(ws);
                }
                doc.SaveAs(copy, save);
            }
            catch (Exception ex)
            {
                LogException("Saving a separate copy of " + name, ex);
                try { doc.Close(false); } catch { }
                DeleteCopy(copy);
                throw new Exception("Couldn't save a separate copy to read from, so Halo stopped without reading the model: " + Clean(ex.Message));
            }

            // After Save As, the open document should be the local copy. If it still reports the
            // cloud, reading stops, so nothing can touch the live model.
            if (doc.IsModelInCloud)
            {
                doc.Close(false);
                DeleteCopy(copy);
                throw new Exception("The open model still points at ACC after Save As, so Halo stopped without reading it");
            }

            how = "read from a separate copy";
            return doc;
        }

        /// <summary>
        /// Log the whole of an exception, including every inner one, on one line.
        /// </summary>
        void LogException(string what, Exception ex)
        {
            string full = ex.ToString();
            // ToString already holds the chain, but the inner types and messages are appended too,
            // so they stay readable on one log line.
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                full += " | inner: " + inner.GetType().FullName + ": " + inner.Message;
            // Carriage returns become spaces and newlines become ⏎, so the entry stays on one
            // progress line and its breaks can still be seen.
            Write("LOG", what + " failed: " + full.Replace("\r", " ").Replace("\n", " ⏎ "));
        }

        static void DeleteCopy(string copy)
        {
            // A null copy means nothing was saved (the detached branch), so there is nothing to
            // delete.
            if (string.IsNullOrEmpty(copy)) return;
            try { Directory.Delete(Path.GetDirectoryName(copy), true); } catch { }
        }

        /// <summary>
        /// What the model's bulk is made of: element counts by category, uncategorised
        /// elements by kind, imports, direct shapes, and how much a purge could recover.
        /// </summary>
        static string Heavy(Document doc)
        {
            try
            {
                Dictionary<string, int> byCategory = new Dictionary<string, int>();
                Dictionary<string, int> uncat = new Dictionary<string, int>();
                int directShapes = 0, total = 0;

                foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    total++;
                    string c = "(no category)";
                    try { if (e.Category != null) c = e.Category.Name; } catch { }
                    // A category whose name throws is counted as "(no category)", and its element
                    // type is then counted too.
                    byCategory[c] = byCategory.TryGetValue(c, out int n) ? n + 1 : 1;

                    if (c == "(no category)")
                    {
                        string kind = e.GetType().Name;
                        uncat[kind] = uncat.TryGetValue(kind, out int kindCount) ? kindCount + 1 : 1;
                    }
                    if (e is DirectShape) directShapes++;
                }

                // Only the 15 largest categories and the 25 largest uncategorised kinds are
                // written; the total still counts every element.
                var categories = byCategory.OrderByDescending(kv => kv.Value).Take(15)
                    .Select(kv => "{\"name\":" + Js(kv.Key) + ",\"n\":" + kv.Value + "}");
                var nocat = uncat.OrderByDescending(kv => kv.Value).Take(25)
                    .Select(kv => "{\"kind\":" + Js(kv.Key) + ",\"n\":" + kv.Value + "}");

                // Up to 200 imports.
                List<string> imports = new List<string>();
                foreach (ImportInstance e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().Take(200))
                {
                    string cat = "";
                    try { cat = e.Category != null ? e.Category.Name : e.Name; } catch { }
                    bool vo = false;
                    try { vo = e.ViewSpecific; } catch { }
                    imports.Add("{\"name\":" + Js(cat) + ",\"linked\":" + (e.IsLinked ? "true" : "false")
                        + ",\"view_only\":" + (vo ? "true" : "false") + "}");
                }

                // How much a purge could actually recover, where the API says so.
                string purgeable = "null";
                try
                {
                    // GetUnusedElements is looked up by reflection so this works where the method
                    // exists and is skipped where it doesn't. "null" means unknown, not zero.
                    System.Reflection.MethodInfo m = typeof(Document).GetMethod("GetUnusedElements");
                    if (m != null)
                    {
                        // An empty set means no categories are excluded.
                        object ids = m.Invoke(doc, new object[] { new HashSet<ElementId>() });
                        var c = ids as ICollection<ElementId>; if (c != null) purgeable = c.Count.ToString();
                    }
                }
                catch { }

                return "{\"total\":" + total
                    + ",\"categories\":[" + string.Join(",", categories) + "]"
                    + ",\"imports\":[" + string.Join(",", imports) + "]"
                    + ",\"directshapes\":" + directShapes
                    + ",\"purgeable\":" + purgeable
                    + ",\"no_category\":[" + string.Join(",", nocat) + "]}";
            }
            catch (Exception ex) { return "{\"error\":" + Js(ex.Message) + "}"; }
        }

        /// <summary>
        /// How each model's coordination is: the warnings Revit has logged, how much of it is
        /// on a sheet, how many links are loaded, where each one lives, and what's in it.
        /// Opened through the same path as the spool export.
        /// </summary>
        void RunHealth(UIApplication uiapp)
        {
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            if (!Autodesk.Revit.ApplicationServices.Application.IsLoggedIn)
                throw new Exception("Revit isn't signed in to Autodesk on this PC");

            string region = Get("region", "US");
            string healthPath = Get("health", "");
            if (healthPath == "") throw new Exception("The job doesn't say where to write the results");

            var models = new List<string[]>();
            foreach (string item in Get("models", "").Split(';'))
            {
                string[] p = item.Split('|');
                // Each item is "id|name|project guid|model guid". Items without exactly four
                // fields or with a blank name are skipped before counting.
                if (p.Length == 4 && p[1].Trim() != "") models.Add(p);
            }
            if (models.Count == 0) throw new Exception("The job has no models to check");

            var results = new List<string>();
            int done = 0, counted = 0;

            foreach (string[] m in models)
            {
                string id = m[0].Trim(), name = m[1].Trim();
                done++;
                Write("STEP", "Checking " + name, done + " of " + models.Count);

                // One model's failure becomes an error row, and the others are still checked.
                try
                {
                    results.Add(HealthOf(app, region, id, name, ParseGuid(m[2]), ParseGuid(m[3])));
                    counted++;
                }
                catch (Exception ex)
                {
                    Write("LOG", "Couldn't check " + name + ": " + ex.Message);
                    results.Add("{\"id\":" + Js(id) + ",\"name\":" + Js(name) + ",\"ok\":false,\"error\":" + Js(Clean(ex.Message)) + "}");
                }

                // Anything left open after a check, even after a failure, is closed before the
                // next model, so models don't pile up in memory.
                CloseAll(app);
            }

            File.WriteAllText(healthPath, "[" + string.Join(",", results) + "]",
                new UTF8Encoding(false));

            // Fails only when no model could be checked; a partial run is still ok and says how
            // many.
            Write("RESULT", counted > 0 ? "ok" : "failed",
                counted == models.Count
                    ? "Checked " + counted + " model" + (counted == 1 ? "" : "s")
                    : "Checked " + counted + " of " + models.Count + " models",
                "checked=" + counted + ";models=" + models.Count);
        }

        string HealthOf(Autodesk.Revit.ApplicationServices.Application app, string region, string id, string name, Guid project, Guid model)
        {
            // Missing IDs throw, so that model becomes an error row through the caller's catch.
            if (project == Guid.Empty || model == Guid.Empty) throw new Exception("missing cloud IDs");

            ModelPath mp = ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, project, model);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            string copy, how;
            Document doc = OpenSeparateCopy(app, mp, name, out copy, out how);
            // Open time covers both the open and the saving of the separate copy.
            double openSec = sw.Elapsed.TotalSeconds;

            Write("DETAIL", name + ": opened in " + Math.Round(openSec) + " s, counting");

            var warnings = doc.GetWarnings();
            var byText = new Dictionary<string, int>();
            foreach (FailureMessage w in warnings)
            {
                string text = Clean(w.GetDescriptionText());
                // Warnings are grouped by their first 160 characters, so near-identical long texts
                // count together.
                if (text.Length > 160) text = text.Substring(0, 160);
                int n; byText.TryGetValue(text, out n); byText[text] = n + 1;
            }
            string top = string.Join(",", byText.OrderByDescending(kv => kv.Value).Take(10)
                .Select(kv => "{\"text\":" + Js(kv.Key) + ",\"n\":" + kv.Value + "}"));

            // A view counts as placed when a viewport shows it. A schedule counts as placed when a
            // schedule instance puts it on a sheet.
            HashSet<ElementId> placed = new HashSet<ElementId>();
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                placed.Add(vp.ViewId);
            foreach (ScheduleSheetInstance si in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                placed.Add(si.ScheduleId);

            int views = 0, unplaced = 0, sheets = 0;
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (v.IsTemplate) continue;
                if (v is ViewSheet) { sheets++; continue; }
                var type = v.ViewType;
                if (type == ViewType.Internal || type == ViewType.ProjectBrowser || type == ViewType.SystemBrowser)
                    continue;
                if (type == ViewType.Undefined || type == ViewType.DrawingSheet)
                    continue;
                // Title block revision schedules and internal keynote schedules can't be
                // placed by anyone, so they don't count as unplaced views.
                ViewSchedule s = v as ViewSchedule;
                if (s != null && (s.IsTitleblockRevisionSchedule || s.IsInternalKeynoteSchedule))
                    continue;
                // Only printable views are counted, so views no one could put on a sheet don't
                // count as unplaced.
                if (!v.CanBePrinted) continue;

                views++;
                if (!placed.Contains(v.Id)) unplaced++;
            }

            int links = 0, loaded = 0, network = 0, missing = 0;
            List<string> linkList = new List<string>();
            foreach (RevitLinkType rt in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                if (rt.IsNestedLink) continue;
                links++;

                LinkedFileStatus st = rt.GetLinkedFileStatus();

                string where = "";
                try
                {
                    if (ExternalFileUtils.IsExternalFileReference(doc, rt.Id))
                    {
                        ModelPath p = ExternalFileUtils.GetExternalFileReference(doc, rt.Id).GetAbsolutePath();
                        where = p.CloudPath ? "cloud" : ModelPathUtils.ConvertModelPathToUserVisiblePath(p);
                    }
                }
                catch { }

                // Any path not on C: counts as a network location. That includes other local drive
                // letters.
                bool onNetwork = where != "cloud" && where != "" && !where.StartsWith("C:", StringComparison.OrdinalIgnoreCase);
                // State is decided in order: a loaded link is "loaded" wherever it lives, then
                // cloud, then network, then unloaded. Anything left is "missing".
                string state = st == LinkedFileStatus.Loaded ? "loaded"
                    : where == "cloud" ? "acc"
                    : onNetwork ? "network"
                    : st == LinkedFileStatus.Unloaded ? "unloaded" : "missing";

                // ACC and unloaded links are in the link count but in none of these three totals.
                if (state == "loaded") loaded++;
                else if (state == "network") network++;
                else if (state == "missing") missing++;

                linkList.Add("{\"name\":" + Js(rt.Name) + ",\"state\":" + Js(state)
                    + ",\"where\":" + Js(where == "cloud" ? "ACC" : where) + "}");
            }

            // CAD, imported and linked.
            int cadImported = 0, cadLinked = 0;
            foreach (ImportInstance im in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                if (im.IsLinked) cadLinked++; else cadImported++;
            }

            int families = 0, inPlace = 0;
            foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
            {
                families++;
                if (f.IsInPlace) inPlace++;
            }

            // Group types, model and detail.
            int modelGroupTypes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSModelGroups).WhereElementIsElementType().GetElementCount();
            int detailGroupTypes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSDetailGroups).WhereElementIsElementType().GetElementCount();

            int worksets = doc.IsWorkshared
                ? new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets().Count
                : 0;

            int elements = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();

            string heavy = Heavy(doc);

            // Checking is not a change to the project, and nothing here is saved.
            doc.Close(false);
            DeleteCopy(copy);

            Write("LOG", name + ": " + warnings.Count + " warnings, " + unplaced + " of " + views + " views not on sheets, " + links + " links");

            return "{\"id\":" + Js(id) + ",\"name\":" + Js(name) + ",\"ok\":true"
                + ",\"revit\":" + Js(app.VersionNumber)
                + ",\"open_s\":" + Math.Round(openSec, 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ",\"warnings\":" + warnings.Count
                + ",\"top_warnings\":[" + top + "]"
                + ",\"elements\":" + elements
                + ",\"views\":" + views + ",\"unplaced_views\":" + unplaced + ",\"sheets\":" + sheets
                + ",\"links\":" + links + ",\"links_loaded\":" + loaded + ",\"links_network\":" + network + ",\"links_missing\":" + missing
                + ",\"link_list\":[" + string.Join(",", linkList) + "]"
                + ",\"cad_imported\":" + cadImported + ",\"cad_linked\":" + cadLinked
                + ",\"families\":" + families + ",\"inplace_families\":" + inPlace
                + ",\"model_groups\":" + modelGroupTypes + ",\"detail_groups\":" + detailGroupTypes
                + ",\"worksets\":" + worksets
                + ",\"heavy\":" + heavy + "}";
        }

        /// <summary>
        /// Read a fabrication model and write what each part in it is: spool, service, size,
        /// product, family, material, notes, and where it sits, plus the service colours
        /// from the model's coordination views. Parts with no spool write an empty one.
        /// </summary>
        void RunSpoolExport(UIApplication uiapp)
        {
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            if (!Autodesk.Revit.ApplicationServices.Application.IsLoggedIn)
                throw new Exception("Revit isn't signed in to Autodesk on this PC");

            string region = Get("region", "US");
            string modelName = Get("model_name", "the model");
            string spoolsPath = Get("spools", "");
            Guid projectGuid = ParseGuid(Get("project_guid", ""));
            Guid modelGuid = ParseGuid(Get("model_guid", ""));
            if (spoolsPath == "") throw new Exception("The job doesn't say where to write the spools");
            if (projectGuid == Guid.Empty || modelGuid == Guid.Empty)
                throw new Exception("The job is missing the model's cloud IDs");

            // Every read job opens a separate copy, so the live model is never synced or saved
            // from here.
            Write("STEP", "Opening " + modelName, "Read from a separate copy on this PC: the live model isn't touched, saved or synced");

            ModelPath mp = ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, projectGuid, modelGuid);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            string copy, how;
            Document doc = OpenSeparateCopy(app, mp, modelName, out copy, out how);
            Write("DETAIL", modelName + ": " + how + " in " + Math.Round(sw.Elapsed.TotalSeconds) + " s");

            Write("STEP", "Reading fabrication parts", modelName);

            FabricationConfiguration cfg = null;
            // The configuration can be unavailable. Parts are still exported, with empty material
            // and connector names.
            try { cfg = FabricationConfiguration.GetFabricationConfiguration(doc); }
            catch { /* without the configuration, material and connector names stay empty */ }

            List<FabricationPart> parts = new FilteredElementCollector(doc).OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>().ToList();

            HashSet<string> spools = new HashSet<string>();
            int noSpool = 0, written = 0, sampled = 0;

            // Written to a side file first, which replaces the result file once complete.
            string partsPath = spoolsPath + ".part";

            // The stream is closed by `using` before the move below, so the move never sees an
            // open file. If this throws, the half-written .part file stays and the old result file
            // is untouched.
            using (StreamWriter w = new StreamWriter(partsPath, false, new UTF8Encoding(false)))
            {
                // Streamed part by part, so no more than one part's JSON is held at a time.
                w.Write("{\"model\":" + Js(modelName) + ",\"revit\":" + Js(app.VersionNumber)
                    + ",\"title\":" + Js(doc.Title)
                    + ",\"detached\":true,\"how\":" + Js(how)
                    + ",\"open_s\":" + N(sw.Elapsed.TotalSeconds)
                    + ",\"exported\":" + Js(DateTime.Now.ToString("s"))
                    + ",\"parts\":[");

                foreach (FabricationPart p in parts)
                {
                    string j;
                    // Only parts before the 25th spooled part carry their full parameter list.
                    // `sampled` counts spooled parts, so unspooled parts met early also get
                    // parameters.
                    try { j = PartJson(doc, cfg, p, sampled < 25); }
                    catch (Exception ex) { j = "{\"id\":" + Js(p.Id.ToString()) + ",\"error\":" + Js(Clean(ex.Message)) + "}"; }

                    // The comma goes before every part but the first, which keeps the array valid
                    // however many parts fail.
                    if (written > 0) w.Write(",");
                    w.Write(j);
                    written++;

                    string s = "";
                    try { s = p.SpoolName ?? ""; } catch { }
                    // Spool names are trimmed before counting, so "A1" and "A1 " count as one
                    // spool. A blank name counts as not in a spool.
                    if (s.Trim() == "") noSpool++; else { spools.Add(s.Trim()); if (sampled < 25) sampled++; }

                    // A progress line every 500 parts. Failed parts count as well, because
                    // `written` includes their error objects.
                    if (written % 500 == 0) Write("DETAIL", written + " of " + parts.Count + " parts read");
                }

                w.Write("]");

                // How each coordination view's filters colour each service, read from the model.
                string filters = "[]";
                try
                {
                    Write("DETAIL", modelName + ": reading the service colours from the coordination views");
                    filters = FilterColorsJson(doc);
                }
                catch { /* the per-service colours are optional */ }
                // This closes the top-level object that was opened before the parts array.
                w.Write(",\"filter_colors\":" + filters + "}");
            }

            // File.Move won't overwrite, so any earlier result is removed first. A reader sees
            // either no file or a complete one, never a partial one.
            if (File.Exists(spoolsPath)) File.Delete(spoolsPath);
            File.Move(partsPath, spoolsPath);

            // The document is closed only after the file has been moved into place. A move failure
            // leaves it open, and CloseAll in OnIdling closes it.
            doc.Close(false);
            DeleteCopy(copy);
            Write("LOG", modelName + ": " + written + " fabrication parts, " + spools.Count + " spools, " + noSpool + " not in a spool");
            // A model with no fabrication parts still writes its file but reports failed.
            Write("RESULT", written > 0 ? "ok" : "failed",
                written > 0
                    ? "Read " + written + " parts in " + spools.Count + " spools from " + modelName
                    : modelName + " has no fabrication parts",
                "parts=" + written + ";spools=" + spools.Count + ";unspooled=" + noSpool);
        }

        /// <summary>
        /// One fabrication part as JSON: ids, spool, service, size, product, family, material,
        /// notes, level, assembly, flags, position, connectors, its 3D mesh where drawn, hanger
        /// rod lengths, and, when asked, every parameter that reads as text. Lengths are in
        /// inches.
        /// </summary>
        string PartJson(Document doc, FabricationConfiguration cfg, FabricationPart p, bool withParams)
        {
            StringBuilder b = new StringBuilder("{");
            b.Append("\"id\":").Append(Js(p.Id.ToString()));
            b.Append(",\"uid\":").Append(Js(p.UniqueId));
            b.Append(",\"spool\":").Append(Js(Try(() => p.SpoolName)));
            b.Append(",\"item\":").Append(Js(Try(() => p.ItemNumber)));
            b.Append(",\"service\":").Append(Js(Try(() => p.ServiceName)));
            b.Append(",\"svc\":").Append(Js(Try(() => p.ServiceAbbreviation)));
            b.Append(",\"size\":").Append(Js(Try(() => p.Size)));
            b.Append(",\"overall_size\":").Append(Js(Try(() => p.OverallSize)));
            b.Append(",\"name\":").Append(Js(Try(() => p.ProductName)));
            b.Append(",\"long_desc\":").Append(Js(Try(() => p.ProductLongDescription)));
            b.Append(",\"alias\":").Append(Js(Try(() => p.Alias)));
            b.Append(",\"family\":").Append(Js(Try(() => p.Name)));
            // "family" is the part's own name and "fam" is its type's family name. Both are kept
            // because they can differ.
            b.Append(",\"fam\":").Append(Js(Try(() => { ElementType t = doc.GetElement(p.GetTypeId()) as ElementType; return t == null ? "" : t.FamilyName; })));
            b.Append(",\"material\":").Append(Js(Try(() => cfg == null ? "" : cfg.GetMaterialName(p.Material))));
            b.Append(",\"notes\":").Append(Js(Try(() => p.Notes)));
            b.Append(",\"level\":").Append(Js(Try(() => { Element lv = doc.GetElement(p.LevelId); return lv == null ? "" : lv.Name; })));
            // InvalidElementId is checked first, so a part outside any assembly writes an empty
            // name.
            b.Append(",\"assembly\":").Append(Js(Try(() => { Element a = p.AssemblyInstanceId != ElementId.InvalidElementId ? doc.GetElement(p.AssemblyInstanceId) : null; return a == null ? "" : a.Name; })));
            b.Append(",\"straight\":").Append(TryB(() => p.IsAStraight()));
            b.Append(",\"hanger\":").Append(TryB(() => p.IsAHanger()));
            b.Append(",\"tap\":").Append(TryB(() => p.IsATap()));
            b.Append(",\"bought_out\":").Append(TryB(() => p.IsBoughtOut));
            b.Append(",\"cid\":").Append(TryN(() => p.ItemCustomId));
            // Centerline length and weight come back as doubles. NaN or infinity become null
            // through N, and an exception also becomes null.
            b.Append(",\"cl_len\":").Append(TryN(() => p.CenterlineLength * 12));
            b.Append(",\"weight\":").Append(TryN(() => p.Weight));
            b.Append(",\"origin\":").Append(Pt(TryPoint(() => p.Origin)));

            // Where it is, so elements can be found and placed out of the model itself.
            BoundingBoxXYZ bb = null; try { bb = p.get_BoundingBox(null); } catch { }
            if (bb != null) b.Append(",\"bb\":[").Append(Pt(bb.Min)).Append(",").Append(Pt(bb.Max)).Append("]");

            List<string> conns = new List<string>();
            try
            {
                foreach (Connector c in p.ConnectorManager.Connectors)
                {
                    try
                    {
                        string end = "";
                        try
                        {
                            FabricationConnectorInfo fci = c.GetFabricationConnectorInfo();
                            // Without the fabrication configuration, the end name stays empty.
                            // Every connector is still written.
                            if (cfg != null && fci != null) end = cfg.GetFabricationConnectorName(fci.BodyConnectorId);
                        }
                        catch { }

                        // The end's radius in inches, where the end is round.
                        double rad = 0;
                        // Only round ends have a radius. Other shapes write 0, so 0 means either
                        // not round or unreadable.
                        try { if (c.Shape == ConnectorProfileType.Round) rad = c.Radius * 12; } catch { }

                        conns.Add("{\"o\":" + Pt(TryPoint(() => c.Origin))
                            + ",\"d\":" + Dir(TryPoint(() => c.CoordinateSystem.BasisZ))
                            + ",\"r\":" + N(rad)
                            + ",\"end\":" + Js(end)
                            + ",\"linked\":" + TryB(() => c.IsConnected) + "}");
                    }
                    catch { }
                }
            }
            catch { }
            b.Append(",\"conns\":[").Append(string.Join(",", conns)).Append("]");

            // The part's 3D shape, for spooled parts that aren't hangers.
            if (TryB(() => p.IsAHanger()) != "true" && Try(() => p.SpoolName).Trim() != "")
            {
                try { b.Append(MeshJson(p)); } catch { }
            }

            // A hanger's rod lengths.
            if (TryB(() => p.IsAHanger()) == "true")
            {
                try
                {
                    FabricationRodInfo ri = p.GetRodInfo();
                    if (ri != null)
                    {
                        var lens = new List<string>();
                        for (int i = 0; i < ri.RodCount; i++) lens.Add(N(ri.GetRodLength(i) * 12));
                        b.Append(",\"rods\":[").Append(string.Join(",", lens)).Append("]");
                    }
                }
                catch { }
            }

            if (withParams)
            {
                // Every parameter that reads as text; a failure stays local to its parameter.
                List<string> ps = new List<string>();
                try
                {
                    foreach (Parameter par in p.Parameters)
                    {
                        try
                        {
                            // The display value is preferred and the raw string is the fallback.
                            // Parameters that read as empty are left out.
                            string s = par.AsValueString() ?? par.AsString() ?? "";
                            // A parameter with no definition is keyed "?". Several of these would
                            // repeat the key in the object.
                            if (s != "") ps.Add(Js(par.Definition != null ? par.Definition.Name : "?") + ":" + Js(s));
                        }
                        catch { }
                    }
                }
                catch { }
                b.Append(",\"params\":{").Append(string.Join(",", ps)).Append("}");
            }

            return b.Append("}").ToString();
        }

        /// <summary>
        /// A part's shape, as triangles to draw it with, from its solids, meshes and
        /// instances at fine detail. Faces are triangulated at 0.6 first, then coarser if the
        /// triangle cap is hit. Returned as "mesh":{"v":[...],"f":[...]}: vertices as x,y,z
        /// integers in one flat array, triangles as index triples, so they map straight onto
        /// three.js buffers. Empty if none of the options gave anything.
        /// </summary>
        static string MeshJson(FabricationPart p)
        {
            // Each entry is {triangulation setting, triangle cap}. Faces are retried at 0.6, then
            // 0.35, then 0.0, always with a cap of 20000 triangles. After the last level fails, an
            // empty string means no mesh is written.
            foreach (double[] lod in new double[][] { new[] { 0.6, 20000 }, new[] { 0.35, 20000 }, new[] { 0.0, 20000 } })
            {
                // The vertex, face and dedup lists are new for each level, so a level that hit the
                // cap leaves nothing behind.
                List<long> v = new List<long>(); List<int> f = new List<int>();
                var seen = new Dictionary<string, int>();

                Options o = new Options();
                o.DetailLevel = ViewDetailLevel.Fine;
                o.ComputeReferences = false;

                GeometryElement g = p.get_Geometry(o);
                // With no geometry at all, no coarser level would help, so this returns at once.
                if (g == null) return "";
                double tol = lod[0];

                if (AddGeometry(g, tol, v, f, seen, (int)lod[1]))
                    return f.Count == 0 ? "" : ",\"mesh\":{\"v\":[" + string.Join(",", v) + "],\"f\":[" + string.Join(",", f) + "]}";
                // over the cap at this level of detail: the next level is coarser
            }
            return "";
        }

        // false means the part has more triangles than the cap, so the caller asks
        // again at a coarser level of detail.
        static bool AddGeometry(GeometryElement ge, double lod, List<long> v, List<int> f, Dictionary<string, int> seen, int cap)
        {
            foreach (GeometryObject obj in ge)
            {
                Solid s = obj as Solid;
                if (s != null)
                {
                    // Solids with no faces or no volume carry no visible shape, so they are
                    // skipped.
                    if (s.Faces.Size == 0 || s.Volume <= 0) continue;
                    foreach (object fo in s.Faces)
                    {
                        Mesh m = ((Face)fo).Triangulate(lod);
                        if (m != null && !AddMesh(m, v, f, seen, cap)) return false;
                    }
                    continue;
                }
                Mesh mm = obj as Mesh;
                if (mm != null) { if (!AddMesh(mm, v, f, seen, cap)) return false; continue; }
                GeometryInstance gi = obj as GeometryInstance;
                // Instance geometry is already placed in model coordinates. A cap hit anywhere
                // inside it stops the whole part.
                if (gi != null) { GeometryElement ie = gi.GetInstanceGeometry(); if (ie != null && !AddGeometry(ie, lod, v, f, seen, cap)) return false; }
            }
            return true;
        }

        // Vertices are deduplicated on their rounded coordinates, because triangulated faces
        // are disconnected at their shared edges.
        static bool AddMesh(Mesh m, List<long> v, List<int> f, Dictionary<string, int> seen, int cap)
        {
            for (int t = 0; t < m.NumTriangles; t++)
            {
                // The cap counts triangles already kept across every face of the part, not per
                // mesh. Stopping here leaves the lists half-filled, but the caller throws them
                // away and starts fresh at the next level.
                if (f.Count / 3 >= cap) return false;
                MeshTriangle tri = m.get_Triangle(t);
                int[] idx = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    XYZ p = tri.get_Vertex(k);
                    // Points are stored in feet, so each coordinate becomes inches (×12) and then
                    // hundred-thousandths of an inch (×100000) as a whole number. For example, 1.5
                    // ft is 18 in, which is written as 1800000. The same rounded value is also the
                    // dedup key, so vertices closer than about 0.00001 in merge into one.
                    long ux = (long)Math.Round(p.X * 12 * 100000), uy = (long)Math.Round(p.Y * 12 * 100000), uz = (long)Math.Round(p.Z * 12 * 100000);
                    string key = ux + "," + uy + "," + uz;
                    int i;
                    // The new vertex's index equals the number of distinct keys seen so far. That
                    // keeps v at exactly three longs per index.
                    if (!seen.TryGetValue(key, out i)) { i = seen.Count; seen[key] = i; v.Add(ux); v.Add(uy); v.Add(uz); }
                    idx[k] = i;
                }
                // A triangle whose corners merged in the rounding has no area, so it is dropped.
                // Its vertices stay in the list, so indices already handed out stay valid.
                if (idx[0] == idx[1] || idx[1] == idx[2] || idx[0] == idx[2]) continue;
                f.Add(idx[0]); f.Add(idx[1]); f.Add(idx[2]);
            }
            return true;
        }

        /// <summary>
        /// Null and exceptions both become "", so a blank field can mean missing or unreadable.
        /// </summary>
        static string Try(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        static T TryGet<T>(Func<T> f, T fallback) { try { return f(); } catch { return fallback; } }
        static XYZ TryPoint(Func<XYZ> f) { try { return f(); } catch { return null; } }
        /// <summary>
        /// TryB returns JSON text: "true", "false", or "null" when the call throws. Callers compare
        /// against those strings.
        /// </summary>
        static string TryB(Func<bool> f) { try { return f() ? "true" : "false"; } catch { return "null"; } }
        static string TryN(Func<double> f) { try { return N(f()); } catch { return "null"; } }

        // Revit's internal length is feet; points are written in inches.
        static string N(double d) { return double.IsNaN(d) || double.IsInfinity(d) ? "null" : Math.Round(d, 4).ToString(System.Globalization.CultureInfo.InvariantCulture); }
        static string Pt(XYZ p) { return p == null ? "null" : "[" + N(p.X * 12) + "," + N(p.Y * 12) + "," + N(p.Z * 12) + "]"; }
        /// <summary>
        /// Directions are unit vectors, so unlike points they are not scaled to inches.
        /// </summary>
        static string Dir(XYZ p) { return p == null ? "null" : "[" + N(p.X) + "," + N(p.Y) + "," + N(p.Z) + "]"; }
        static string Js(string s)
        {
            StringBuilder b = new StringBuilder("\"");
            // Quotes and backslashes are escaped. Other control characters (below 32) become
            // spaces instead of JSON escapes, so tabs and newlines in names never reach the
            // output.
            foreach (char c in s ?? "") { if (c == '"' || c == '\\') b.Append('\\').Append(c); else if (c < 32) b.Append(' '); else b.Append(c); }
            return b.Append('"').ToString();
        }

        // ------------------------------------------------------------------ queries

        /// <summary>
        /// Open the model through a separate copy and answer the job's questions from it.
        /// Nothing is written to the live model.
        /// </summary>
        void RunQuery(UIApplication uiapp)
        {
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;

            if (!Autodesk.Revit.ApplicationServices.Application.IsLoggedIn)
                throw new Exception("Revit isn't signed in to Autodesk on this PC");

            string region = Get("region", "US");
            string modelName = Get("model_name", "the model");
            string outPath = Get("out", "");
            Guid projectGuid = ParseGuid(Get("project_guid", ""));
            Guid modelGuid = ParseGuid(Get("model_guid", ""));
            if (outPath == "") throw new Exception("The job doesn't say where to write the answers");
            if (projectGuid == Guid.Empty || modelGuid == Guid.Empty)
                throw new Exception("The job is missing the model's cloud IDs");

            Write("STEP", "Opening " + modelName, "Read from a separate copy on this PC: the live model isn't touched, saved or synced");

            ModelPath mp = ModelPathUtils.ConvertCloudGUIDsToCloudPath(region, projectGuid, modelGuid);
            string copy, how;
            Document doc = OpenSeparateCopy(app, mp, modelName, out copy, out how);

            var results = new List<string>();
            foreach (string q in Get("queries", "").Split(';'))
            {
                string[] p = q.Split('|');
                // Blank entries, such as one after a trailing ';', are skipped. A query is
                // "kind|match|cap", and a missing or bad cap stays 0.
                if (p[0].Trim() == "") continue;
                string kind = p[0].Trim();
                string match = p.Length > 1 ? p[1].Trim() : "";
                int cap = 0;
                if (p.Length > 2) int.TryParse(p[2], out cap);

                Write("STEP", "Answering: " + kind + (match != "" ? " (" + match + ")" : ""), modelName);
                string ans;
                try { ans = Look.Query(doc, kind, match, cap); }
                catch (Exception ex) { ans = Js("couldn't answer: " + Clean(ex.Message)); }
                results.Add("{\"kind\":" + Js(kind) + ",\"match\":" + Js(match) + ",\"answer\":" + ans + "}");
            }

            File.WriteAllText(outPath,
                "{\"model\":" + Js(modelName) + ",\"title\":" + Js(doc.Title)
                + ",\"revit\":" + Js(app.VersionNumber) + ",\"at\":" + Js(DateTime.Now.ToString("s"))
                + ",\"how\":" + Js(how) + ",\"answers\":[" + string.Join(",", results) + "]}",
                new UTF8Encoding(false));

            // The answers are written before the document is closed and the copy deleted.
            doc.Close(false);
            DeleteCopy(copy);
            Write("RESULT", "ok", "Answered " + results.Count + " question" + (results.Count == 1 ? "" : "s") + " about " + modelName, "answers=" + results.Count);
        }

        /// <summary>
        /// The service colours as the model's own coordination views draw them: each enabled,
        /// visible filter's rule values, plus the line and surface colours its override gives
        /// them. One row per filter per view, up to 400 views.
        /// </summary>
        string FilterColorsJson(Document doc)
        {
            List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && TryGet(() => v.Discipline, ViewDiscipline.Architectural) == ViewDiscipline.Coordination)
                .ToList();

            // Without coordination views, floor plans and 3D views stand in.
            if (views.Count == 0)
                views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.ThreeD)).ToList();

            // Where a view has a template, the template's filters are read first.
            var rows = new List<string>();
            // At most 400 views. Filters set on the template win over the same filter on the view,
            // because each filter is kept once per view in this order.
            foreach (View v in views.Take(400))
            {
                var use = new List<View>();
                View tpl = v.ViewTemplateId != ElementId.InvalidElementId ? doc.GetElement(v.ViewTemplateId) as View : null;
                if (tpl != null) use.Add(tpl);
                use.Add(v);

                var seenIds = new HashSet<ElementId>();
                foreach (View src in use)
                {
                    ICollection<ElementId> ids;
                    try { ids = src.GetFilters(); } catch { continue; }
                    foreach (ElementId fid in ids)
                    {
                        if (!seenIds.Add(fid)) continue;
                        ParameterFilterElement f = doc.GetElement(fid) as ParameterFilterElement;
                        if (f == null) continue;

                        bool enabled = true;
                        // A filter that is off or hidden doesn't colour anything, so it is
                        // skipped. If the check throws, the filter is kept.
                        try { enabled = src.GetIsFilterEnabled(fid) && src.GetFilterVisibility(fid); } catch { }
                        if (!enabled) continue;

                        OverrideGraphicSettings o;
                        try { o = src.GetFilterOverrides(fid); } catch { continue; }
                        string ln = Hex(TryGet(() => o.ProjectionLineColor, (Color)null));
                        // The surface colour, where an override has one.
                        string fg = Hex(TryGet(() => o.SurfaceForegroundPatternColor, (Color)null));
                        // Filters that override neither the line nor the surface colour say
                        // nothing about service colours, so they are skipped.
                        if (ln == null && fg == null) continue;

                        var vals = new List<string>();
                        try { RuleValues(f.GetElementFilter(), vals); } catch { }

                        rows.Add("{\"filter\":" + Js(f.Name) + ",\"view\":" + Js(v.Name)
                            + ",\"rules\":[" + string.Join(",", vals.Distinct().Select(Js)) + "]"
                            + ",\"line\":" + (ln == null ? "null" : Js(ln))
                            + ",\"surface\":" + (fg == null ? "null" : Js(fg))
                            + "}");
                    }
                }
            }
            return "[" + string.Join(",", rows) + "]";
        }

        /// <summary>
        /// An unset or invalid colour gives null, which is written as JSON null.
        /// </summary>
        static string Hex(Color c) { return c == null || !c.IsValid ? null : "#" + c.Red.ToString("x2") + c.Green.ToString("x2") + c.Blue.ToString("x2"); }

        /// <summary>
        /// The values a parameter filter is asking for, wherever value rules sit in the
        /// tree: the filter's own expression is and/or logic over single-value rules.
        /// </summary>
        static void RuleValues(ElementFilter ef, List<string> vals)
        {
            if (ef == null) return;
            ElementLogicalFilter lg = ef as ElementLogicalFilter;
            if (lg != null)
            {
                // And/or filters are walked to any depth, so value rules are found wherever they
                // sit in the tree.
                foreach (ElementFilter inner in lg.GetFilters()) RuleValues(inner, vals);
                return;
            }
            ElementParameterFilter pf = ef as ElementParameterFilter;
            if (pf == null) return;
            foreach (FilterRule r in pf.GetRules())
            {
                // An inverse rule is unwrapped, so a "not equal" rule still gives its value. Only
                // string rules with text are collected.
                FilterRule inner = r is FilterInverseRule ? ((FilterInverseRule)r).GetInnerRule() : r;
                FilterStringRule s = inner as FilterStringRule;
                if (s != null && !string.IsNullOrWhiteSpace(s.RuleString)) vals.Add(s.RuleString.Trim());
            }
        }

        // ------------------------------------------------------------------ io

        static Dictionary<string, string> ReadTicket(string path)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                // Lines with no '=' or with it first have no key and are skipped. A later
                // duplicate key replaces an earlier one, and the value keeps any further '='
                // signs.
                if (i <= 0) continue;
                d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        string Get(string k, string dflt)
        {
            string v;
            // A key that is present but empty counts as absent, so the default applies. Before the
            // ticket is read, every key returns its default.
            return _ticket != null && _ticket.TryGetValue(k, out v) && v != "" ? v : dflt;
        }

        static Guid ParseGuid(string s)
        {
            // Cloud IDs can arrive with a "b." prefix, which is stripped before parsing. Anything
            // unparsable becomes Guid.Empty, and callers treat that as missing.
            if (s.StartsWith("b.")) s = s.Substring(2);
            Guid g;
            return Guid.TryParse(s, out g) ? g : Guid.Empty;
        }

        static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim(); }

        /// <summary>
        /// Answer modal dialogs as they happen, so a job doesn't stop and wait for nobody.
        /// </summary>
        void OnDialog(object sender, DialogBoxShowingEventArgs e)
        {
            // This count is kept, but every dialog is answered the same way whatever the count.
            _dialogs++;

            string msg = "";
            TaskDialogShowingEventArgs td = e as TaskDialogShowingEventArgs;
            MessageBoxShowingEventArgs mb = e as MessageBoxShowingEventArgs;
            if (td != null) msg = td.Message;
            if (mb != null) msg = mb.Message;

            Write("LOG", "Revit dialog '" + e.DialogId + "' answered automatically: " + Clean(msg));

            try
            {
                // "Unresolved References" takes its second command link; other task dialogs
                // are closed, and message boxes get OK.
                if (td != null && (e.DialogId ?? "").IndexOf("Unresolved_References", StringComparison.OrdinalIgnoreCase) >= 0)
                    e.OverrideResult((int)TaskDialogResult.CommandLink2);
                else if (td != null)
                    e.OverrideResult((int)TaskDialogResult.Close);
                else
                    e.OverrideResult((int)System.Windows.Forms.DialogResult.OK);
            }
            catch (Exception ex)
            {
                Write("LOG", "Couldn't answer that dialog: " + ex.Message);
            }
        }

        /// <summary>
        /// Delete warnings and resolve failures that have a resolution, so none of them
        /// holds up a job. Anything else is logged and left to Revit.
        /// </summary>
        void OnFailures(object sender, FailuresProcessingEventArgs e)
        {
            try
            {
                FailuresAccessor fa = e.GetFailuresAccessor();
                bool resolved = false;

                foreach (FailureMessageAccessor fm in fa.GetFailureMessages())
                {
                    string text = "";
                    try { text = Clean(fm.GetDescriptionText()); } catch { }

                    // Warnings are deleted and skip the log line. Only errors reach the log,
                    // whether or not they resolved.
                    if (fm.GetSeverity() == FailureSeverity.Warning)
                    {
                        try { fa.DeleteWarning(fm); continue; }
                        catch (Exception ex) { Write("LOG", "Couldn't dismiss a Revit warning (" + text + "): " + Clean(ex.Message)); continue; }
                    }
                    else if (fm.HasResolutions())
                    {
                        try { fa.ResolveFailure(fm); resolved = true; }
                        catch { }
                    }

                    Write("LOG", "Revit failure: " + text);
                }

                // The result is only changed when something was resolved. Otherwise Revit's
                // default handling stands, so unresolved errors still roll back as usual.
                if (resolved)
                    e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
            }
            catch (Exception ex)
            {
                // Leaving the failures for Revit beats aborting over a problem with the
                // handler itself.
                try { Write("LOG", "Halo's warning handler hit a problem (left to Revit): " + Clean(ex.Message)); }
                catch { }
            }
        }

        void CloseAll(Autodesk.Revit.ApplicationServices.Application app)
        {
            try
            {
                List<Document> open = new List<Document>();
                // Linked documents are left out, because they close with their host and can't be
                // closed on their own.
                foreach (Document d in app.Documents) { if (!d.IsLinked) open.Add(d); }
                foreach (Document d in open)
                {
                    // Each close is tried on its own, so one document that refuses doesn't keep
                    // the rest open.
                    try { d.Close(false); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Report a step to the job's progress file, one tab-separated line: time, then the
        /// parts given. Retried a few times if the file is busy.
        /// </summary>
        void Write(params string[] parts)
        {
            // Before a progress path is known (the UI mode, or a ticket that failed to read),
            // nothing is written.
            if (_progress == null) return;
            // Tabs and newlines are cleaned out of every part, so one call is always exactly one
            // line of tab-separated fields. This cleans the caller's own array in place.
            for (int i = 0; i < parts.Length; i++) parts[i] = Clean(parts[i]);
            string line = DateTime.Now.ToString("s") + "\t" + string.Join("\t", parts) + "\r\n";
            // Up to five tries, 100 ms apart, when the file is locked by a reader. After that the
            // line is dropped silently, and the job goes on.
            for (int t = 0; t < 5; t++)
            {
                try { File.AppendAllText(_progress, line, Encoding.UTF8); break; }
                catch (IOException) { System.Threading.Thread.Sleep(100); }
            }
        }
    }
}
