// Stand-in for Revit's UI API: the application's events, the ribbon, task dialogs, external
// events and the active document's view and selection. Revit's UI is text here: the stand-in
// Revit (stubs/Revit) types commands in and what Revit would show is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

[assembly: InternalsVisibleTo("Revit")]
[assembly: InternalsVisibleTo("Halo.Tests")]

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded = 0, Failed = -1, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// Revit's ExternalEventRequest also has Denied and TimedOut, but this stub only ever answers
    /// Accepted, or Pending for an event that is already waiting to run.
    /// </summary>
    public enum ExternalEventRequest { Accepted, Pending }

    public class ExternalEvent
    {
        static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        readonly IExternalEventHandler _handler;
        ExternalEvent(IExternalEventHandler h) { _handler = h; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        // Safe from any thread: the handler runs later, on Revit's thread, when Revit is idle.
        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        internal static void RunRaised(UIApplication app)
        {
            List<ExternalEvent> now;
            lock (Raised) { now = Raised.ToList(); Raised.Clear(); }
            foreach (var e in now)
            {
                try { e._handler.Execute(app); }
                catch (Exception ex) { DB.StandIn.Print("External event " + e._handler.GetName() + " failed: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Only ExitRevit exists in this stub, while Revit's PostableCommand lists a great many of its
    /// commands.
    /// </summary>
    public enum PostableCommand { ExitRevit }

    public class RevitCommandId
    {
        RevitCommandId(PostableCommand c) { Command = c; }
        internal PostableCommand Command { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand c) { return new RevitCommandId(c); }
    }

    public class UIControlledApplication
    {
        readonly UIApplication _ui;
        internal UIControlledApplication(UIApplication ui) { _ui = ui; }

        public Autodesk.Revit.ApplicationServices.Application ControlledApplication { get { return _ui.Application; } }
        public IntPtr MainWindowHandle { get { return _ui.MainWindowHandle; } }

        public event EventHandler<IdlingEventArgs> Idling { add { _ui.Idling += value; } remove { _ui.Idling -= value; } }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add { _ui.ViewActivated += value; } remove { _ui.ViewActivated -= value; } }
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged { add { _ui.SelectionChanged += value; } remove { _ui.SelectionChanged -= value; } }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add { _ui.DialogBoxShowing += value; } remove { _ui.DialogBoxShowing -= value; } }

        public void CreateRibbonTab(string name)
        {
            if (_ui.Tabs.ContainsKey(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab " + name + " already exists");
            _ui.Tabs[name] = new List<RibbonPanel>();
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = name, Title = name });
        }

        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            List<RibbonPanel> panels;
            if (!_ui.Tabs.TryGetValue(tab, out panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("There's no tab " + tab);
            if (panels.Any(p => p.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel " + name + " already exists");
            var panel = new RibbonPanel(name);
            panels.Add(panel);
            return panel;
        }
    }

    public class UIApplication
    {
        internal static UIApplication Current;
        internal readonly Dictionary<string, List<RibbonPanel>> Tabs = new Dictionary<string, List<RibbonPanel>>();
        internal readonly Queue<TaskDialogResult> Answers = new Queue<TaskDialogResult>();
        internal readonly List<UIDocument> UiDocs = new List<UIDocument>();
        internal UIDocument Active;
        internal View PendingView;
        internal bool ExitPosted;

        internal UIApplication(Autodesk.Revit.ApplicationServices.Application app)
        {
            Application = app;
            Current = this;
            // Revit's own dialogs are offered to the add-ins before they show.
            app.ShowDialog = (id, msg) =>
            {
                var e = new TaskDialogShowingEventArgs(id, msg);
                var h = DialogBoxShowing;
                if (h != null) h(this, e);
                StandIn.Print("Dialog " + id + ": " + msg + " -> " + (e.Result != 0 ? "the add-in answered " + (TaskDialogResult)e.Result : "closed"));
                return e.Result;
            };
        }

        internal event EventHandler<IdlingEventArgs> Idling;
        internal event EventHandler<ViewActivatedEventArgs> ViewActivated;
        internal event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        internal event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get { return Active; } }
        /// <summary>
        /// Always zero in this stub, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle { get { return IntPtr.Zero; } }

        /// <summary>
        /// Unlike Revit, no command runs once the API call is over: ExitRevit only sets ExitPosted,
        /// and every command is just printed.
        /// </summary>
        public void PostCommand(RevitCommandId id)
        {
            if (id.Command == PostableCommand.ExitRevit) ExitPosted = true;
            StandIn.Print("Posted command " + id.Command);
        }

        internal void RaiseIdling() { var h = Idling; if (h != null) h(this, new IdlingEventArgs()); }
        internal void RaiseSelectionChanged() { var h = SelectionChanged; if (h != null) h(this, new SelectionChangedEventArgs()); }

        internal UIDocument Open(string file)
        {
            var doc = Application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(file), new OpenOptions());
            var ui = new UIDocument(this, doc);
            UiDocs.Add(ui);
            Active = ui;
            if (doc.ActiveView != null) Activate(doc.ActiveView);
            return ui;
        }

        internal void Activate(View v)
        {
            var ui = UiDocs.First(u => u.Document == v.Document);
            var before = ui.Document.ActiveView;
            bool changed = before != v || Active != ui || !ui.OpenViews.Contains(v.D.Id);
            Active = ui;
            ui.Document.F.ActiveView = v.D.Id;
            if (!ui.OpenViews.Contains(v.D.Id)) ui.OpenViews.Add(v.D.Id);
            StandIn.Print("Active view: " + v.Name);
            var h = ViewActivated;
            if (h != null && changed) h(this, new ViewActivatedEventArgs(v.Document, v));
        }

        // The view switch RequestViewChange asked for, once the command or event is over.
        internal void ApplyPendingView()
        {
            var v = PendingView;
            PendingView = null;
            if (v != null) Activate(v);
        }

        internal void Forget(Document doc)
        {
            UiDocs.RemoveAll(u => u.Document == doc);
            if (Active != null && Active.Document == doc) Active = UiDocs.LastOrDefault();
        }

        internal TaskDialogResult Show(TaskDialog d)
        {
            // Revit shows a modal dialog and returns the user's choice; here nothing is shown, and
            // the result is the next answer queued in Answers, or Close when the queue is empty.
            var r = Answers.Count > 0 ? Answers.Dequeue() : TaskDialogResult.Close;
            StandIn.Print("TaskDialog [" + d.Title + "] " + d.MainInstruction
                + (string.IsNullOrEmpty(d.MainContent) ? "" : " | " + d.MainContent.Replace("\n", " / "))
                + (d.CommonButtons != TaskDialogCommonButtons.None ? " | buttons: " + d.CommonButtons : "")
                + string.Concat(d.Links.Select(l => " | " + l.Key + ": " + l.Value))
                + " -> " + r);
            return r;
        }
    }

    public class UIDocument
    {
        readonly UIApplication _app;
        internal readonly List<long> OpenViews = new List<long>();
        internal UIDocument(UIApplication app, Document doc) { _app = app; Document = doc; Selection = new Autodesk.Revit.UI.Selection.Selection(app, doc); }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public IList<UIView> GetOpenUIViews()
        {
            return OpenViews.Where(id => Document.GetElement(new ElementId(id)) != null).Select(id => new UIView(new ElementId(id))).ToList();
        }

        // Revit switches views once the current command or event has finished.
        public void RequestViewChange(View view) { _app.PendingView = view; }

        public void ShowElements(ICollection<ElementId> ids)
        {
            // Only prints a line in this stub; unlike Revit, the view is not zoomed or moved to
            // the elements.
            StandIn.Print("Zoomed to " + ids.Count + " element" + (ids.Count == 1 ? "" : "s") + " in " + (Document.ActiveView != null ? Document.ActiveView.Name : "the model"));
        }
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
    }

    // ---- the ribbon

    public class RibbonPanel
    {
        internal readonly List<RibbonItem> Items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData data) { var i = data.Make(); Items.Add(i); return i; }
        public IList<RibbonItem> AddStackedItems(RibbonItemData a, RibbonItemData b, RibbonItemData c) { return new[] { AddItem(a), AddItem(b), AddItem(c) }; }
        public void AddSeparator() { Items.Add(null); }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        internal abstract RibbonItem Make();
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name) { Text = text; AssemblyName = assemblyName; ClassName = className; }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string LongDescription { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
        internal override RibbonItem Make()
        {
            return new PushButton { Name = Name, ItemText = Text, ToolTip = ToolTip, AssemblyName = AssemblyName, ClassName = ClassName, LargeImage = LargeImage, Image = Image };
        }
    }

    public class TextBoxData : RibbonItemData
    {
        public TextBoxData(string name) : base(name) { }
        internal override RibbonItem Make() { return new TextBox { Name = Name, ToolTip = ToolTip }; }
    }

    public class ComboBoxData : RibbonItemData
    {
        public ComboBoxData(string name) : base(name) { }
        internal override RibbonItem Make() { return new ComboBox { Name = Name, ToolTip = ToolTip }; }
    }

    public class ComboBoxMemberData
    {
        public ComboBoxMemberData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
    }

    public abstract class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    public class TextBox : RibbonItem
    {
        public object Value { get; set; }
        public string PromptText { get; set; }
        public double Width { get; set; }
        public bool SelectTextOnFocus { get; set; }
    }

    public class ComboBox : RibbonItem
    {
        internal readonly List<ComboBoxMember> Members = new List<ComboBoxMember>();
        ComboBoxMember _current;

        public ComboBoxMember AddItem(ComboBoxMemberData d)
        {
            var m = new ComboBoxMember(d.Name, d.Text);
            Members.Add(m);
            return m;
        }

        // With nothing picked yet, the first member shows, as in Revit.
        public ComboBoxMember Current
        {
            get { return _current ?? Members.FirstOrDefault(); }
            set { _current = value; }
        }
    }

    public class ComboBoxMember
    {
        internal ComboBoxMember(string name, string text) { Name = name; ItemText = text; }
        public string Name { get; }
        public string ItemText { get; }
    }

    // ---- task dialogs

    public enum TaskDialogResult { Ok = 1, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Yes = 2, No = 4, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001 }

    public class TaskDialog
    {
        internal readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> Links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) { Links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, text)); }
        public TaskDialogResult Show() { return UIApplication.Current.Show(this); }
        public static TaskDialogResult Show(string title, string mainInstruction) { return new TaskDialog(title) { MainInstruction = mainInstruction }.Show(); }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        readonly UIApplication _app;
        readonly Document _doc;
        List<ElementId> _ids = new List<ElementId>();
        internal Selection(UIApplication app, Document doc) { _app = app; _doc = doc; }

        public ICollection<ElementId> GetElementIds() { return _ids.Where(i => _doc.GetElement(i) != null).ToList(); }

        // Selecting brings Revit's Modify tab to the front, as Revit does.
        public void SetElementIds(ICollection<ElementId> ids)
        {
            var before = GetElementIds();
            _ids = ids.Where(i => _doc.GetElement(i) != null).Distinct().ToList();
            StandIn.Print("Selected " + _ids.Count + " element" + (_ids.Count == 1 ? "" : "s") + (_ids.Count > 0 ? ": " + string.Join(", ", _ids.OrderBy(i => i.Value)) : ""));
            if (_ids.Count > 0)
                foreach (var t in Autodesk.Windows.ComponentManager.Ribbon.Tabs) if (t.Id == "Modify") t.IsActive = true;
            if (before.Count != _ids.Count || before.Except(_ids).Any()) _app.RaiseSelectionChanged();
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document doc, View current) { Document = doc; CurrentActiveView = current; }
        public Document Document { get; }
        public View CurrentActiveView { get; }
    }

    public class SelectionChangedEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        internal int Result;
        internal DialogBoxShowingEventArgs(string id) { DialogId = id; }
        public string DialogId { get; }
        public bool OverrideResult(int result) { Result = result; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string id, string message) : base(id) { Message = message; }
        public string Message { get; }
    }

    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal MessageBoxShowingEventArgs(string id, string message) : base(id) { Message = message; }
        public string Message { get; }
    }
}
