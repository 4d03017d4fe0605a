// Stand-in for Revit's API: the application, the open document over its model file, transactions
// and failure processing. Written from the add-in's calls (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly List<Document> Open = new List<Document>();
        // Revit's own dialogs go to the UI, which raises DialogBoxShowing; the UI sets this.
        internal Func<string, string, int> ShowDialog = (id, msg) => 0;

        /// <summary>
        /// Always 2024 in this stub, whatever build runs; Revit gives the version number of the
        /// Revit that is running.
        /// </summary>
        public string VersionNumber { get { return "2024"; } }
        /// <summary>
        /// A fixed string here; Revit gives the build of the running session.
        /// </summary>
        public string VersionBuild { get { return "24.0.0.0-standin"; } }
        /// <summary>
        /// Here the user name comes from the REVIT_STANDIN_USER environment variable, empty when it
        /// isn't set; Revit gives the name of the signed-in Autodesk user.
        /// </summary>
        public string Username { get { return Environment.GetEnvironmentVariable("REVIT_STANDIN_USER") ?? ""; } }
        /// <summary>
        /// Signed in here means only that REVIT_STANDIN_USER is set and not empty, unlike Revit,
        /// which reports the user's Autodesk sign-in.
        /// </summary>
        public static bool IsLoggedIn { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("REVIT_STANDIN_USER")); } }
        public DocumentSet Documents { get { return new DocumentSet(Open); } }

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        internal void RaiseFailures(Document doc, FailuresProcessingEventArgs e) { var h = FailuresProcessing; if (h != null) h(this, e); }

        public Document OpenDocumentFile(ModelPath path, OpenOptions options) { return OpenDocumentFile(path, options, null); }

        public Document OpenDocumentFile(ModelPath path, OpenOptions options, IOpenFromCloudCallback callback)
        {
            if (path.CloudPath && !IsLoggedIn) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Sign in to Autodesk to open cloud models.");
            string file = path.File;
            if (!File.Exists(file))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException(path.CloudPath
                    ? "The cloud model " + path.Model + " isn't in project " + path.Project
                    : "The file " + file + " doesn't exist");
            var doc = new Document(this, ModelFile.Read(file), path, options ?? new OpenOptions());
            Open.Add(doc);
            StandIn.Print("Opened " + doc.Title + (doc.IsDetached ? " (detached)" : "") + (path.CloudPath ? " from the cloud" : ""));
            doc.CheckLinks();
            return doc;
        }
    }
}

namespace Autodesk.Revit.DB
{
    // What the stand-in Revit shows its user: printed on standard output.
    internal static class StandIn
    {
        static readonly object Lock = new object();
        internal static void Print(string s) { lock (Lock) { Console.Out.WriteLine(s); Console.Out.Flush(); } }
    }

    public class DocumentSet : IEnumerable
    {
        readonly List<Document> _docs;
        internal DocumentSet(List<Document> docs) { _docs = docs.ToList(); }
        public IEnumerator GetEnumerator() { return _docs.GetEnumerator(); }
    }

    /// <summary>
    /// Empty in this stub, unlike Revit's ElementSet, which holds a set of elements with members
    /// such as Insert, Contains and Size.
    /// </summary>
    public class ElementSet { }

    public class Document
    {
        internal readonly Autodesk.Revit.ApplicationServices.Application App;
        internal ModelFile F;
        internal readonly SortedDictionary<long, Element> Els = new SortedDictionary<long, Element>();
        internal readonly Dictionary<int, bool> WorksetOpen = new Dictionary<int, bool>();
        internal string LocalPath;
        internal Guid? CloudProject, CloudModel;
        internal bool Detached;
        internal Transaction Tx;
        // The elements as the central model (the file or cloud model) held them when this model
        // was opened or last synced, by id: what others changed since then comes in at a sync.
        Dictionary<long, string> _central;
        bool _internalWork;
        readonly List<FailureMessageAccessor> _posted = new List<FailureMessageAccessor>();

        internal Document(Autodesk.Revit.ApplicationServices.Application app, ModelFile f, ModelPath from, OpenOptions o)
        {
            App = app; F = f;
            if (from.CloudPath) { CloudProject = from.Project; CloudModel = from.Model; }
            else LocalPath = Path.GetFullPath(from.File);
            if (F.Workshared && o.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach)
            {
                Detached = true;
                if (o.DetachFromCentralOption == DetachFromCentralOption.DetachAndDiscardWorksets) F.Workshared = false;
            }
            // Only user worksets can be closed; the others (link types, families, views) stay open.
            var config = o.Worksets;
            foreach (var w in F.Worksets)
                WorksetOpen[w.Id] = config == null || w.Kind != "UserWorkset" || config.IsOpen(new WorksetId(w.Id));
            _central = Json(F.Elements);
            foreach (var d in F.Elements) Add(d);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get { return App; } }
        public string Title { get { return F.Title ?? ""; } }
        public string PathName
        {
            get { return CloudModel != null ? "cloud://" + CloudProject + "/" + CloudModel : LocalPath ?? ""; }
        }
        public bool IsWorkshared { get { return F.Workshared; } }
        public bool IsDetached { get { return Detached; } }
        public bool IsFamilyDocument { get { return F.Family; } }
        /// <summary>
        /// Always false here; in Revit a document opened as a link reports true.
        /// </summary>
        public bool IsLinked { get { return false; } }
        /// <summary>
        /// Always false here; in Revit a document opened read-only reports true.
        /// </summary>
        public bool IsReadOnly { get { return false; } }
        public bool IsModifiable { get { return Tx != null; } }
        public bool IsModelInCloud { get { return CloudModel != null; } }
        public Settings Settings { get { return new Settings(this); } }

        public View ActiveView
        {
            get
            {
                Element e;
                if (Els.TryGetValue(F.ActiveView, out e) && e is View) return (View)e;
                return Els.Values.OfType<View>().FirstOrDefault(v => !v.IsTemplate && !(v is ViewSchedule) && !(v is ViewSheet));
            }
        }

        public Element GetElement(ElementId id)
        {
            Element e;
            return id != null && Els.TryGetValue(id.Value, out e) ? e : null;
        }

        public Element GetElement(string uniqueId)
        {
            return Els.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        public ICollection<ElementId> Delete(ElementId id) { return Delete(new List<ElementId> { id }); }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var gone = new List<ElementId>();
            foreach (var id in ids.ToList())
            {
                var e = GetElement(id);
                if (e == null) continue;
                Modify(e);
                Els.Remove(id.Value);
                gone.Add(id);
            }
            return gone;
        }

        public IList<FailureMessage> GetWarnings()
        {
            return F.Warnings.Select(w => new FailureMessage(w.Text)).ToList();
        }

        public WorksetTable GetWorksetTable() { return new WorksetTable(this); }

        // What a purge could remove: the element types that no element has as its type or names
        // in an element-id parameter, in the given categories (none given: every category).
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<long>(Els.Values.Select(e => e.D.TypeId));
            used.UnionWith(Els.Values.SelectMany(e => e.D.Params).Where(p => p.Storage == "ElementId" && p.Value != null).Select(p => Convert.ToInt64(p.Value, System.Globalization.CultureInfo.InvariantCulture)));
            return new HashSet<ElementId>(Els.Values.Where(e => e is ElementType && !used.Contains(e.D.Id)
                && (categories.Count == 0 || e.Category != null && categories.Contains(e.Category.Id))).Select(e => e.Id));
        }

        // ---- the model's elements

        internal Element Add(ElementData d)
        {
            if (d.Uid == null) d.Uid = Guid.NewGuid().ToString() + "-" + d.Id.ToString("x8");
            var e = Element.Make(d);
            e.Doc = this;
            Els[d.Id] = e;
            return e;
        }

        internal long NewId() { return (Els.Count == 0 ? 1000 : Math.Max(1000, Els.Keys.Max())) + 1; }

        internal Element Create(ElementData d)
        {
            d.Id = NewId();
            var e = Add(d);
            Modify(e);
            return e;
        }

        // Every change goes through here: outside a transaction it throws, and an element that
        // carries a failure posts it.
        internal void Modify(Element e)
        {
            if (Tx == null && !_internalWork) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
            var f = e.D.Failure;
            if (f != null && !_posted.Any(p => p.ElementId == e.D.Id))
            {
                FailureSeverity sev;
                if (!Enum.TryParse(f.Severity, out sev)) sev = FailureSeverity.Warning;
                _posted.Add(new FailureMessageAccessor(f.Text, sev, f.Resolvable, e.D.Id));
            }
        }

        internal Dictionary<long, string> Snapshot()
        {
            return Json(Els.Values.Select(e => e.D));
        }

        internal void Restore(Dictionary<long, string> snap)
        {
            foreach (var id in Els.Keys.Where(k => !snap.ContainsKey(k)).ToList()) Els.Remove(id);
            foreach (var kv in snap)
            {
                var d = JsonConvert.DeserializeObject<ElementData>(kv.Value, ModelFile.Settings);
                Element e;
                if (Els.TryGetValue(kv.Key, out e)) e.D = d; else Add(d);
            }
        }

        // Revit's own work (a link reload, a sync): changes need no transaction, and the failures
        // they post are processed at the end; an error left standing undoes the work.
        internal bool Internal(string what, Action work)
        {
            var snap = Snapshot();
            _internalWork = true;
            try { work(); }
            finally { _internalWork = false; }
            if (ProcessFailures(null)) return true;
            Restore(snap);
            StandIn.Print(what + " was undone");
            return false;
        }

        // The failures posted since the last processing go to the preprocessor, then to the
        // FailuresProcessing event. True when the change may stand.
        internal bool ProcessFailures(IFailuresPreprocessor pre)
        {
            if (_posted.Count == 0) return true;
            var fa = new FailuresAccessor(_posted.ToList());
            _posted.Clear();
            var result = FailureProcessingResult.Continue;
            if (pre != null) result = pre.PreprocessFailures(fa);
            if (result != FailureProcessingResult.ProceedWithRollBack)
            {
                var args = new FailuresProcessingEventArgs(fa);
                App.RaiseFailures(this, args);
                if (args.Result == FailureProcessingResult.ProceedWithRollBack) result = args.Result;
            }
            foreach (var m in fa.All)
                StandIn.Print("Failure posted: " + m.GetSeverity() + ": " + m.GetDescriptionText() + " -> "
                    + (m.Deleted ? "deleted" : m.Resolved ? "resolved" : m.GetSeverity() == FailureSeverity.Warning ? "shown as a warning" : "not resolved"));
            bool errorLeft = fa.All.Any(m => m.GetSeverity() != FailureSeverity.Warning && !m.Resolved);
            bool stands = result != FailureProcessingResult.ProceedWithRollBack && !errorLeft;
            // A warning left standing stays in the model, unless the change it came with is undone.
            if (stands)
                foreach (var m in fa.All.Where(x => x.GetSeverity() == FailureSeverity.Warning && !x.Deleted))
                    F.Warnings.Add(new WarningData { Text = m.GetDescriptionText(), Ids = new List<long> { m.ElementId } });
            return stands;
        }

        // ---- files and the cloud

        internal ModelFile ToFile()
        {
            var f = ModelFile.Clone(F);
            f.Elements = Els.Values.Select(e => ModelFile.Clone(e.D)).ToList();
            f.Version = App.VersionNumber;
            return f;
        }

        public void SaveAs(string path, SaveAsOptions options)
        {
            options = options ?? new SaveAsOptions();
            if (File.Exists(path) && !options.OverwriteExistingFile)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file " + path + " already exists");
            if (IsWorkshared && (options.Worksharing == null || !options.Worksharing.SaveAsCentral))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A workshared model can only be saved to a file as a central model");
            WriteCentral(path);
            LocalPath = Path.GetFullPath(path);
            CloudProject = CloudModel = null;
            Detached = false;
            F.Title = Path.GetFileNameWithoutExtension(path);
            StandIn.Print("Saved " + F.Title + " as " + path);
        }

        public void SaveAsCloudModel(Guid accountId, Guid projectId, string folderId, string modelName)
        {
            if (!Autodesk.Revit.ApplicationServices.Application.IsLoggedIn)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Sign in to Autodesk to save to the cloud");
            var model = Guid.NewGuid();
            F.Title = modelName;
            CloudProject = projectId; CloudModel = model; Detached = false; LocalPath = null;
            WriteCentral(ModelPathUtils.CloudFile(projectId, model));
            StandIn.Print("Saved " + modelName + " to the cloud as " + projectId + "/" + model + " (folder " + folderId + ")");
        }

        public bool CanEnableCloudWorksharing() { return IsModelInCloud && !IsWorkshared; }

        public void EnableCloudWorksharing()
        {
            if (!CanEnableCloudWorksharing()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cloud worksharing can't be turned on for this model");
            F.Workshared = true;
            if (F.Worksets.Count == 0)
            {
                F.Worksets.Add(new WorksetData { Id = 1, Name = "Shared Levels and Grids" });
                F.Worksets.Add(new WorksetData { Id = 2, Name = "Workset1" });
            }
            foreach (var w in F.Worksets) WorksetOpen[w.Id] = true;
            int first = F.Worksets.Last(w => w.Kind == "UserWorkset").Id;
            foreach (var e in Els.Values.Where(x => x.D.Workset == 0)) e.D.Workset = first;
            WriteCentral(ModelPathUtils.CloudFile(CloudProject.Value, CloudModel.Value));
            StandIn.Print("Cloud worksharing turned on for " + Title);
        }

        public void SynchronizeWithCentral(TransactWithCentralOptions transact, SynchronizeWithCentralOptions options)
        {
            if (!IsWorkshared || Detached || (CloudModel == null && LocalPath == null))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("This model has no central model to synchronize with");
            if (Tx != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open");
            string file = CloudModel != null ? ModelPathUtils.CloudFile(CloudProject.Value, CloudModel.Value) : LocalPath;
            // Reload latest first: what others changed in the central since this model was opened
            // comes in as Revit's own work, posting its failures; an error left standing stops
            // the sync. Then this model is written back.
            var theirs = File.Exists(file) ? ModelFile.Read(file).Elements : new List<ElementData>();
            var now = Json(theirs);
            bool stood = Internal("Synchronizing " + Title, () =>
            {
                foreach (var d in theirs.Where(x => { string was; return !_central.TryGetValue(x.Id, out was) || was != now[x.Id]; }))
                {
                    Element mine;
                    if (Els.TryGetValue(d.Id, out mine)) mine.D = d; else mine = Add(d);
                    Modify(mine);
                }
                foreach (var id in _central.Keys.Where(k => !now.ContainsKey(k) && Els.ContainsKey(k)).ToList()) { Modify(Els[id]); Els.Remove(id); }
            });
            if (!stood) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Revit couldn't synchronize " + Title + ": the changes from the central model posted an error that wasn't resolved");
            WriteCentral(file);
            StandIn.Print("Synchronized " + Title + " with central" + (options != null && options.Relinquish != null && options.Relinquish.All ? ", relinquishing everything" : "")
                + (options != null && !string.IsNullOrEmpty(options.Comment) ? ": " + options.Comment : ""));
        }

        static Dictionary<long, string> Json(IEnumerable<ElementData> els)
        {
            return els.ToDictionary(d => d.Id, d => JsonConvert.SerializeObject(d, ModelFile.Settings));
        }

        void WriteCentral(string file)
        {
            var f = ToFile();
            f.Write(file);
            _central = Json(f.Elements);
        }

        public string GetCloudModelUrn()
        {
            if (CloudModel == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not a cloud model");
            return "urn:standin-cloud:" + CloudProject.Value.ToString("D") + ":" + CloudModel.Value.ToString("D");
        }

        public bool Close(bool saveModified)
        {
            // This stub refuses only while a transaction is open; Revit also refuses to close the
            // document that is active in the user interface.
            if (Tx != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Close the open transaction first");
            if (saveModified && LocalPath != null) ToFile().Write(LocalPath);
            App.Open.Remove(this);
            StandIn.Print("Closed " + Title);
            var ui = Autodesk.Revit.UI.UIApplication.Current;
            if (ui != null) ui.Forget(this);
            return true;
        }

        // Links come up loaded when their model is there and their workset is open; a link that
        // can't be found is named in Revit's Unresolved References dialog.
        internal void CheckLinks()
        {
            var missing = new List<string>();
            foreach (var t in Els.Values.OfType<RevitLinkType>().Where(t => !t.IsNestedLink))
            {
                t.Status = t.D.Link.Unloaded ? LinkedFileStatus.Unloaded
                    : WorksetOpen.ContainsKey(t.D.Workset) && !WorksetOpen[t.D.Workset] ? LinkedFileStatus.Unloaded
                    : t.TargetExists() ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
                if (t.Status == LinkedFileStatus.NotFound) missing.Add(t.Name);
            }
            if (missing.Count > 0)
                App.ShowDialog("TaskDialog_Unresolved_References", "Revit couldn't find or read these linked files: " + string.Join(", ", missing));
        }

        public void ExportImage(ImageExportOptions o)
        {
            var views = new List<View>();
            if (o.ExportRange == ExportRange.SetOfViews) views.AddRange(o.Views.Select(GetElement).OfType<View>());
            else if (ActiveView != null) views.Add(ActiveView);
            if (views.Count == 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No view to export");
            foreach (var v in views) Picture.Write(this, v, o);
        }
    }

    public class Settings
    {
        readonly Document _doc;
        internal Settings(Document d) { _doc = d; }
        public Categories Categories { get { return new Categories(_doc); } }
    }

    public class Categories : IEnumerable
    {
        readonly Document _doc;
        internal Categories(Document d) { _doc = d; }
        public IEnumerator GetEnumerator()
        {
            var names = new HashSet<string>(Enum.GetNames(typeof(BuiltInCategory)));
            foreach (var e in _doc.Els.Values) if (e.D.Category != null) names.Add(e.D.Category);
            return names.Select(n => Category.Of(_doc, n)).GetEnumerator();
        }
    }

    public class Category
    {
        internal Category(string name, long id) { Name = name; Id = new ElementId(id); }
        public string Name { get; }
        public ElementId Id { get; }

        // A category is a built-in one (OST_…) or one an import brings, named after its file.
        internal static Category Of(Document doc, string key)
        {
            BuiltInCategory b;
            if (key.StartsWith("OST_") && Enum.TryParse(key, out b) && Names.Categories.ContainsKey(b))
                return new Category(Names.Categories[b], (int)b);
            return new Category(key, -3000000 - (Math.Abs(key.GetHashCode()) % 1000000));
        }

        public static Category GetCategory(Document doc, ElementId id)
        {
            return doc.Settings.Categories.Cast<Category>().FirstOrDefault(c => c.Id == id);
        }
    }

    // ---- transactions and failures

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        /// <summary>
        /// The argument is ignored and nothing is stored, unlike Revit, where this sets whether
        /// failures are cleared after a rollback.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { return this; }
    }

    public class Transaction : IDisposable
    {
        readonly Document _doc;
        readonly string _name;
        TransactionStatus _status = TransactionStatus.Uninitialized;
        FailureHandlingOptions _options = new FailureHandlingOptions();
        Dictionary<long, string> _snap;

        public Transaction(Document doc, string name) { _doc = doc; _name = name; }
        public FailureHandlingOptions GetFailureHandlingOptions() { return _options; }
        public void SetFailureHandlingOptions(FailureHandlingOptions o) { _options = o; }
        public bool HasStarted() { return _status != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack; }

        public TransactionStatus Start()
        {
            if (_doc.Tx != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open");
            if (HasStarted()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This transaction has already started");
            _snap = _doc.Snapshot();
            _doc.Tx = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction isn't open");
            bool ok = _doc.ProcessFailures(_options.Preprocessor);
            _doc.Tx = null;
            if (ok)
            {
                StandIn.Print("Transaction committed: " + _name);
                return _status = TransactionStatus.Committed;
            }
            _doc.Restore(_snap);
            StandIn.Print("Transaction rolled back: " + _name);
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction isn't open");
            _doc.Restore(_snap);
            _doc.Tx = null;
            StandIn.Print("Transaction rolled back: " + _name);
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public class FailureMessage
    {
        readonly string _text;
        internal FailureMessage(string text) { _text = text; }
        public string GetDescriptionText() { return _text; }
    }

    public class FailureMessageAccessor
    {
        readonly string _text;
        readonly FailureSeverity _severity;
        readonly bool _resolvable;
        internal readonly long ElementId;
        internal bool Deleted, Resolved;
        internal FailureMessageAccessor(string text, FailureSeverity severity, bool resolvable, long id)
        { _text = text; _severity = severity; _resolvable = resolvable; ElementId = id; }
        public string GetDescriptionText() { return _text; }
        public FailureSeverity GetSeverity() { return _severity; }
        public bool HasResolutions() { return _resolvable; }
    }

    public class FailuresAccessor
    {
        internal readonly List<FailureMessageAccessor> All;
        internal FailuresAccessor(List<FailureMessageAccessor> all) { All = all; }
        public IList<FailureMessageAccessor> GetFailureMessages() { return All.Where(m => !m.Deleted && !m.Resolved).ToList(); }

        public void DeleteWarning(FailureMessageAccessor m)
        {
            if (m.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted");
            m.Deleted = true;
        }

        public void ResolveFailure(FailureMessageAccessor m)
        {
            if (!m.HasResolutions()) throw new Autodesk.Revit.Exceptions.ArgumentException("This failure has no resolution");
            m.Resolved = true;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        readonly FailuresAccessor _fa;
        internal FailureProcessingResult Result = FailureProcessingResult.Continue;
        internal FailuresProcessingEventArgs(FailuresAccessor fa) { _fa = fa; }
        public FailuresAccessor GetFailuresAccessor() { return _fa; }
        public void SetProcessingResult(FailureProcessingResult r) { Result = r; }
    }
}
