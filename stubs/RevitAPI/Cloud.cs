// Stand-in for Revit's API: model paths, opening options, worksets, links and the cloud store
// (a folder named by REVIT_STANDIN_CLOUD holding <project guid>/<model guid>.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ModelPath
    {
        internal string Local;
        internal Guid Project, Model;
        internal ModelPath(string local) { Local = local; }
        internal ModelPath(Guid project, Guid model) { Project = project; Model = model; }
        public bool CloudPath { get { return Local == null; } }
        internal string File { get { return CloudPath ? ModelPathUtils.CloudFile(Project, Model) : Local; } }
    }

    public static class ModelPathUtils
    {
        internal static string CloudFile(Guid project, Guid model)
        {
            string root = Environment.GetEnvironmentVariable("REVIT_STANDIN_CLOUD");
            if (string.IsNullOrEmpty(root)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The cloud can't be reached (REVIT_STANDIN_CLOUD isn't set)");
            return Path.Combine(root, project.ToString("D"), model.ToString("D") + ".json");
        }

        public static ModelPath ConvertUserVisiblePathToModelPath(string path) { return new ModelPath(path); }
        /// <summary>
        /// The region is ignored and isn't kept in the path, unlike Revit, where it names the
        /// region that holds the model.
        /// </summary>
        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid project, Guid model) { return new ModelPath(project, model); }
        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            return path.CloudPath ? "cloud://" + path.Project.ToString("D") + "/" + path.Model.ToString("D") : path.Local;
        }
    }

    public class BasicFileInfo
    {
        public static BasicFileInfo Extract(string file)
        {
            var f = ModelFile.Read(file);
            return new BasicFileInfo { Format = f.Version ?? "", IsWorkshared = f.Workshared };
        }
        public string Format { get; private set; }
        public bool IsWorkshared { get; private set; }
    }

    public class OpenOptions
    {
        internal WorksetConfiguration Worksets;
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool Audit { get; set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) { Worksets = config; }
    }

    public class WorksetConfiguration
    {
        readonly WorksetConfigurationOption _option;
        readonly HashSet<int> _open = new HashSet<int>();
        public WorksetConfiguration() : this(WorksetConfigurationOption.OpenAllWorksets) { }
        public WorksetConfiguration(WorksetConfigurationOption option) { _option = option; }
        public void Open(IList<WorksetId> ids) { foreach (var i in ids) _open.Add(i.IntegerValue); }
        /// <summary>
        /// Revit's WorksetConfiguration also has Close, to shut chosen worksets under
        /// OpenAllWorksets. There is no Close here, so under that option every workset counts as
        /// open and the Open list is ignored.
        /// </summary>
        internal bool IsOpen(WorksetId id) { return _option != WorksetConfigurationOption.CloseAllWorksets || _open.Contains(id.IntegerValue); }
    }

    public interface IOpenFromCloudCallback { }
    public class DefaultOpenFromCloudCallback : IOpenFromCloudCallback { }

    public class SaveAsOptions
    {
        internal WorksharingSaveAsOptions Worksharing;
        public bool OverwriteExistingFile { get; set; }
        public int MaximumBackups { get; set; }
        public void SetWorksharingOptions(WorksharingSaveAsOptions o) { Worksharing = o; }
    }

    public class WorksharingSaveAsOptions { public bool SaveAsCentral { get; set; } }

    public class RelinquishOptions
    {
        public RelinquishOptions(bool relinquishEverything) { All = relinquishEverything; }
        internal bool All { get; }
    }

    public class TransactWithCentralOptions { }

    public class SynchronizeWithCentralOptions
    {
        internal RelinquishOptions Relinquish;
        public void SetRelinquishOptions(RelinquishOptions o) { Relinquish = o; }
        public bool SaveLocalBefore { get; set; }
        public bool SaveLocalAfter { get; set; }
        public string Comment { get; set; }
    }

    // ---- worksets

    public class Workset
    {
        internal Workset(WorksetData d, bool open) { Name = d.Name; IsOpen = open; WorksetKind k; Kind = Enum.TryParse(d.Kind, out k) ? k : WorksetKind.UserWorkset; }
        public string Name { get; }
        public WorksetKind Kind { get; }
        public bool IsOpen { get; }
    }

    public class WorksetPreview
    {
        internal WorksetPreview(WorksetData d) { Id = new WorksetId(d.Id); }
        public WorksetId Id { get; }
    }

    public class WorksetTable
    {
        readonly Document _doc;
        internal WorksetTable(Document doc) { _doc = doc; }
        public Workset GetWorkset(WorksetId id)
        {
            var d = _doc.F.Worksets.FirstOrDefault(w => w.Id == id.IntegerValue);
            bool open;
            return d == null ? null : new Workset(d, !_doc.WorksetOpen.TryGetValue(d.Id, out open) || open);
        }
    }

    public class FilteredWorksetCollector
    {
        readonly Document _doc;
        WorksetKind? _kind;
        public FilteredWorksetCollector(Document doc) { _doc = doc; }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { _kind = kind; return this; }
        public IList<Workset> ToWorksets()
        {
            var t = _doc.GetWorksetTable();
            return _doc.F.Worksets.Select(w => t.GetWorkset(new WorksetId(w.Id))).Where(w => _kind == null || w.Kind == _kind).ToList();
        }
    }

    public static class WorksharingUtils
    {
        // Reads a model's user worksets without opening it.
        public static IList<WorksetPreview> GetUserWorksetInfo(ModelPath path)
        {
            if (!File.Exists(path.File)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The model isn't there");
            var f = ModelFile.Read(path.File);
            if (!f.Workshared) throw new Autodesk.Revit.Exceptions.ArgumentException("The model isn't workshared");
            return f.Worksets.Where(w => w.Kind == "UserWorkset").Select(w => new WorksetPreview(w)).ToList();
        }
    }

    // ---- links

    public class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType r) { LoadResult = r; }
        public LinkLoadResultType LoadResult { get; }
    }

    public class RevitLinkType : ElementType
    {
        internal LinkedFileStatus Status = LinkedFileStatus.NotFound;
        LinkData L { get { return D.Link ?? (D.Link = new LinkData()); } }

        public bool IsNestedLink { get { return L.Nested; } }
        public LinkedFileStatus GetLinkedFileStatus() { return Status; }

        internal ModelPath Target
        {
            get
            {
                Guid p, m;
                if (L.Project != null && Guid.TryParse(L.Project, out p) && Guid.TryParse(L.Model, out m)) return new ModelPath(p, m);
                return L.Path == null ? null : new ModelPath(L.Path);
            }
        }

        internal bool TargetExists()
        {
            try { return Target != null && File.Exists(Target.File); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; }
        }

        LinkLoadResult Load(string what, Action change)
        {
            bool found = false;
            var before = Status;
            bool stood = Doc.Internal(what + " " + Name, () =>
            {
                Doc.Modify(this);
                if (change != null) change();
                found = TargetExists();
                L.Unloaded = false;
                Status = found ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
            });
            if (!stood) Status = before;
            StandIn.Print(what + " " + Name + ": " + Status);
            return new LinkLoadResult(!found ? LinkLoadResultType.LinkNotFound : stood ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotLoaded);
        }

        public LinkLoadResult Reload() { return Load("Reloaded", null); }

        /// <summary>
        /// The workset configuration is ignored, unlike Revit, which opens the linked model's
        /// worksets as the configuration says.
        /// </summary>
        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
        {
            return Load("Repathed", () =>
            {
                if (path.CloudPath) { L.Project = path.Project.ToString("D"); L.Model = path.Model.ToString("D"); L.Path = null; }
                else { L.Path = path.Local; L.Project = L.Model = null; }
            });
        }
    }

    public class RevitLinkInstance : Element { }

    public class ExternalFileReference
    {
        readonly ModelPath _path;
        internal ExternalFileReference(ModelPath path) { _path = path; }
        public ModelPath GetAbsolutePath() { return _path; }
    }

    public static class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document doc, ElementId id)
        {
            var t = doc.GetElement(id) as RevitLinkType;
            return t != null && t.Target != null;
        }

        public static ExternalFileReference GetExternalFileReference(Document doc, ElementId id)
        {
            if (!IsExternalFileReference(doc, id)) throw new Autodesk.Revit.Exceptions.ArgumentException(id + " isn't an external file reference");
            return new ExternalFileReference(((RevitLinkType)doc.GetElement(id)).Target);
        }
    }
}
