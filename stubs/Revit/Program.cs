// The stand-in Revit.exe. Revit can't run here; this host loads the add-ins named by the *.addin
// manifests in the folder it is given, calls OnStartup, then runs Revit's loop on this thread:
// a command typed on standard input, Idling, raised external events, a requested view switch.
// It ends when ExitRevit is posted or `quit` is typed, calling OnShutdown. See README.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitStandIn
{
    static class Program
    {
        static UIApplication _ui;
        static bool _quit;

        static int Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
            var app = new Autodesk.Revit.ApplicationServices.Application();
            _ui = new UIApplication(app);
            var ctl = new UIControlledApplication(_ui);
            foreach (string tab in new[] { "Architecture", "Modify" })
                Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = tab, Title = tab });
            Autodesk.Windows.ComponentManager.Ribbon.Tabs[0].IsActive = true;
            Print("Revit " + app.VersionNumber + " (stand-in) " + (Autodesk.Revit.ApplicationServices.Application.IsLoggedIn ? "signed in as " + app.Username : "not signed in"));

            var addins = new List<IExternalApplication>();
            // Only AddIn entries of type Application are loaded, and only from the given folder.
            // Revit also reads Command entries and lists them under External Tools, and it looks
            // for manifests in its own add-in folders.
            foreach (string manifest in Directory.GetFiles(folder, "*.addin").OrderBy(f => f))
                foreach (var a in XDocument.Load(manifest).Root.Elements("AddIn").Where(x => (string)x.Attribute("Type") == "Application"))
                {
                    string asm = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), (string)a.Element("Assembly"));
                    string cls = (string)a.Element("FullClassName");
                    try
                    {
                        var addin = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(asm).GetType(cls, true));
                        Print("Add-in " + cls + " started: " + addin.OnStartup(ctl));
                        addins.Add(addin);
                    }
                    catch (Exception ex) { Print("Add-in " + cls + " didn't load: " + ex.Message); }
                }
            foreach (string model in args.Skip(1)) Run("open " + model);

            var typed = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.In.ReadLine()) != null) typed.Add(l); }) { IsBackground = true }.Start();

            // Revit is busy opening for a moment before it first goes idle.
            var started = Stopwatch.StartNew();
            while (!_quit && !_ui.ExitPosted)
            {
                string line;
                while (!_quit && typed.TryTake(out line)) Run(line);
                if (_quit) break;
                if (started.ElapsedMilliseconds < 500) { Thread.Sleep(20); continue; }
                _ui.RaiseIdling();
                ExternalEvent.RunRaised(_ui);
                _ui.ApplyPendingView();
                Thread.Sleep(20);
            }

            foreach (var addin in addins)
            {
                try { addin.OnShutdown(ctl); } catch (Exception ex) { Print("OnShutdown failed: " + ex.Message); }
            }
            Print("Revit closed");
            return 0;
        }

        static void Print(string s) { Console.Out.WriteLine(s); Console.Out.Flush(); }

        static IEnumerable<RibbonItem> Items { get { return _ui.Tabs.Values.SelectMany(p => p).SelectMany(p => p.Items).Where(i => i != null); } }

        static T Item<T>(string id) where T : RibbonItem
        {
            var i = Items.OfType<T>().FirstOrDefault(x => x.Name == id);
            if (i == null) throw new ArgumentException("There's no " + typeof(T).Name + " " + id + " on the ribbon");
            return i;
        }

        static Document Doc
        {
            get
            {
                if (_ui.ActiveUIDocument == null) throw new InvalidOperationException("No model is open");
                return _ui.ActiveUIDocument.Document;
            }
        }

        static void Run(string line)
        {
            line = line.Trim();
            if (line == "") return;
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string id = rest.Split(' ')[0], text = rest.Length > id.Length ? rest.Substring(id.Length + 1) : "";
            try
            {
                switch (cmd)
                {
                    case "quit": _quit = true; break;
                    case "open": _ui.Open(rest); break;
                    case "view":
                        var v = new FilteredElementCollector(Doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => !x.IsTemplate && x.Name == rest);
                        if (v == null) throw new ArgumentException("There's no view " + rest);
                        _ui.Activate(v);
                        break;
                    case "select":
                        _ui.ActiveUIDocument.Selection.SetElementIds(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => new ElementId(long.Parse(x))).ToList());
                        break;
                    case "type": Item<TextBox>(id).Value = text; Print(id + " = " + text); break;
                    case "pick":
                        var box = Item<ComboBox>(id);
                        var m = box.Members.FirstOrDefault(x => x.ItemText == text || x.Name == text);
                        if (m == null) throw new ArgumentException(id + " has no item " + text);
                        box.Current = m;
                        Print(id + " = " + m.ItemText);
                        break;
                    case "click": Click(Item<PushButton>(id)); break;
                    case "answer": _ui.Answers.Enqueue((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), rest, true)); break;
                    case "ribbon": Ribbon(); break;
                    case "save": Doc.ToFile().Write(rest); Print("Saved " + Doc.Title + " to " + rest); break;
                    default: Print("Unknown command: " + cmd + " (open, view, select, type, pick, click, answer, ribbon, save, quit)"); break;
                }
            }
            catch (Exception ex) { Print("Error: " + ex.Message); }
            _ui.ApplyPendingView();
        }

        static void Click(PushButton b)
        {
            if (!b.Enabled) throw new InvalidOperationException(b.Name + " is disabled");
            var cmd = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(b.AssemblyName).GetType(b.ClassName, true));
            string message = "";
            // The result and any message are only printed, and the element set passed in is always
            // empty, so nothing the command adds to it is shown. Revit shows the message in an
            // error dialog when a command returns Failed, and highlights the elements the command
            // put in the set.
            var r = cmd.Execute(new ExternalCommandData(_ui), ref message, new ElementSet());
            Print("Command " + b.ClassName + ": " + r + (message != "" ? " (" + message + ")" : ""));
        }

        static void Ribbon()
        {
            var front = Autodesk.Windows.ComponentManager.Ribbon.ActiveTab;
            Print("Tabs: " + string.Join(", ", Autodesk.Windows.ComponentManager.Ribbon.Tabs.Select(t => t.Title)) + "; in front: " + (front == null ? "none" : front.Title));
            foreach (var tab in _ui.Tabs)
            {
                Print("Tab " + tab.Key);
                foreach (var p in tab.Value)
                {
                    Print("  Panel " + p.Name);
                    foreach (var i in p.Items)
                    {
                        if (i == null) { Print("    ---"); continue; }
                        string what = i is TextBox ? "\"" + ((TextBox)i).Value + "\" (" + ((TextBox)i).PromptText + ")"
                            : i is ComboBox ? (((ComboBox)i).Current == null ? "" : ((ComboBox)i).Current.ItemText) + " [" + string.Join(", ", ((ComboBox)i).Members.Select(x => x.ItemText)) + "]"
                            : (i.ItemText ?? "").Replace("\n", " ");
                        Print("    " + i.GetType().Name + " " + i.Name + ": " + what + (i.Enabled ? "" : " (disabled)"));
                    }
                }
            }
        }
    }
}
