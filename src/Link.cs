/*
 * Lets a local agent drive Revit over a loopback TCP connection. Start opens a listener on a free
 * port and writes a per-process session file holding the port and a random token. Each connection
 * sends one JSON line. Handle checks the token, answers ping itself and queues every other
 * request. It then raises an ExternalEvent so Handler runs the operation on Revit's thread. The
 * calling thread waits on the request's event with a timeout, and both sides coordinate through
 * the shared queue and each request's State under locks. Summary renders an element as JSON, and
 * ClaudeEdit flips and saves the edit permission.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace SelreRel
{
    /// <summary>Raised when an operation is refused or cannot be done; reported back to Claude as an error.</summary>
    public class LinkError : Exception { public LinkError(string m) : base(m) { } }

    /// <summary>
    /// Carries one operation's outcome from Ops.Run to Handler, which wraps it into the response
    /// envelope.
    /// </summary>
    public sealed class Reply
    {
        /// <summary>
        /// Starts as the JSON literal null, so the envelope stays well formed when an operation
        /// sets no result.
        /// </summary>
        public string Json = "null";          // the result, as JSON text
        /// <summary>
        /// Written into the envelope as a JSON string, escaped like any other text.
        /// </summary>
        public string Image;                  // the PNG as base64, when the operation looked
        /// <summary>
        /// Written as a warnings array only when it has entries.
        /// </summary>
        public List<string> Warnings = new List<string>();
    }

    public static class Link
    {
        /// <summary>
        /// Filled by Start. Every request's token is compared against _token, and _user is filled
        /// on the first throttled view switch that can read a user name.
        /// </summary>
        static string _token, _sessionFile, _revit, _user = "";
        static int _port;
        static ExternalEvent _event;
        /// <summary>
        /// Stays zero when the main window handle can't be read; Handle then just skips the wake-up
        /// message.
        /// </summary>
        static IntPtr _hwnd;
        /// <summary>
        /// Read on pool threads by Handle and flipped on Revit's thread by ClaudeEdit.
        /// </summary>
        public static bool CanEdit;
        public static PushButton EditButton;

        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Creates the folder under local application data on every call, so callers can write into
        /// it straight away.
        /// </summary>
        static string Folder()
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Halo");
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Start(UIControlledApplication app)
        {
            try
            {
                _revit = app.ControlledApplication.VersionNumber;
                try { _hwnd = app.MainWindowHandle; } catch { _hwnd = IntPtr.Zero; }
                CanEdit = SpoolUi.ReadSetting("claude_edit") == "1";
                ShowEdit();
                // The handler is created before the listener thread starts, so Handle always has
                // an event to raise.
                _event = ExternalEvent.Create(new Handler());
                // a key only this Revit knows; the session file hands it to the local agent
                var key = new byte[24];
                // 24 random bytes become a 48-character lowercase hex token with the dashes
                // removed.
                using (var r = RandomNumberGenerator.Create()) r.GetBytes(key);
                _token = BitConverter.ToString(key).Replace("-", "").ToLowerInvariant();
                // Port 0 lets the system pick a free port, bound to loopback only; the chosen
                // number is read back for the session file.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                _port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(() => Accept(listener)) { IsBackground = true, Name = "Halo Claude link" }.Start();
                var dir = Path.Combine(Folder(), "revit-sessions");
                Directory.CreateDirectory(dir);
                // Named by process id, so several open Revit instances each keep their own file.
                _sessionFile = Path.Combine(dir, Process.GetCurrentProcess().Id + ".json");
                WriteSession(null);
                // names often arrive after Revit has opened, so re-announce on view switches, at most every 5 s
                app.ViewActivated += (s, e) =>
                {
                    // Throttled: a switch within 5 s of the last rewrite is ignored.
                    if ((DateTime.Now - _lastActive).TotalSeconds < 5) return;
                    _lastActive = DateTime.Now;
                    try { if (string.IsNullOrEmpty(_user)) _user = e.Document.Application.Username; } catch { }
                    WriteSession(e.Document);
                };
                Log("link", "listening on 127.0.0.1:" + _port + (CanEdit ? " (can edit)" : " (look only)"));
            }
            catch (Exception ex) { Log("link", "couldn't start: " + ex.Message); }
        }

        /// <summary>Keep things tidy: the session file only exists while this Revit is open.</summary>
        public static void Stop()
        {
            try { if (_sessionFile != null && File.Exists(_sessionFile)) File.Delete(_sessionFile); } catch { }
        }

        static void WriteSession(Document doc)
        {
            try
            {
                // Each text value goes through Look.Js. active_at is UTC in sortable form with a Z
                // suffix.
                var s = "{\"pid\":" + Process.GetCurrentProcess().Id + ",\"port\":" + _port + ",\"token\":" + Look.Js(_token) +
                    ",\"revit\":" + Look.Js(_revit) + ",\"addin\":" + Look.Js(typeof(Link).Assembly.GetName().Version.ToString(3)) +
                    ",\"user\":" + Look.Js(_user) + ",\"model\":" + Look.Js(doc != null ? doc.Title : null) +
                    ",\"active_at\":" + Look.Js(DateTime.UtcNow.ToString("s") + "Z") + "}";
                // Written as UTF-8 without a byte-order mark, so readers see plain JSON from the
                // first byte.
                File.WriteAllText(_sessionFile, s, new UTF8Encoding(false));
            }
            catch { }
        }

        public static void Log(string op, string text)
        {
            try
            {
                // Locked because entries arrive from pool threads and from Revit's thread.
                lock (_logLock)
                {
                    var f = Path.Combine(Folder(), "claude-revit-log.txt");
                    // Past 4,000,000 bytes the log replaces any earlier .old copy and a fresh file
                    // begins.
                    if (File.Exists(f) && new FileInfo(f).Length > 4000000) { try { File.Delete(f + ".old"); } catch { } File.Move(f, f + ".old"); }
                    // Newlines become spaces, so each entry stays on one tab-separated line.
                    File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + op + "\t" + (text ?? "").Replace("\n", " ") + "\r\n");
                }
            }
            catch { }
        }

        static void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                // A failed accept waits 200 ms and tries again rather than ending the loop.
                try { c = l.AcceptTcpClient(); } catch { Thread.Sleep(200); continue; }
                // Each connection runs on a pool thread, so a request waiting on Revit doesn't
                // block new connections.
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        static void Serve(TcpClient c)
        {
            using (c)
            {
                try
                {
                    c.NoDelay = true;
                    var st = c.GetStream();
                    var rd = new StreamReader(st, new UTF8Encoding(false));
                    // One request line in and one response line out; then the connection is
                    // disposed.
                    var wr = Handle(rd.ReadLine());
                    var bytes = new UTF8Encoding(false).GetBytes(wr + "\n");
                    st.Write(bytes, 0, bytes.Length);
                    st.Flush();
                }
                catch { }
            }
        }

        static string Fail(string msg) { return "{\"ok\":false,\"error\":" + Look.Js(msg) + "}"; }

        static string Handle(string line)
        {
            Dictionary<string, object> req;
            // Input that isn't a JSON object becomes an empty dictionary and then fails the token
            // check.
            try { req = J.O(J.Parse(line ?? "")); } catch { return Fail("bad request"); }
            if (J.S(req, "token", null) != _token) return Fail("wrong key");
            var op = J.S(req, "op", "");
            var args = J.O(req.ContainsKey("args") ? req["args"] : null);
            // Ping is answered on this thread without involving Revit, so it works even while
            // Revit is busy.
            if (op == "ping") return "{\"ok\":true,\"result\":{\"revit\":" + Look.Js(_revit) + ",\"can_edit\":" + (CanEdit ? "true" : "false") + "}}";

            var q = new Req { Op = op, Args = args };
            lock (_queue) _queue.Enqueue(q);
            _event.Raise();
            // Posts message 0, a no-op, to the main window to wake Revit's message loop so it
            // picks up the raised event.
            if (_hwnd != IntPtr.Zero) PostMessage(_hwnd, 0, IntPtr.Zero, IntPtr.Zero);
            // timeout_s is clamped to 5–900 and truncated before scaling: 2 gives 5000 ms, 7.9
            // gives 7000 ms, 1000 gives 900000 ms, and a missing value gives 120000 ms.
            var limit = (int)Math.Max(5, Math.Min(900, J.D(args, "timeout_s", 120))) * 1000;
            if (!q.Done.WaitOne(limit))
            {
                // A request still queued is marked abandoned under its lock, so Handler skips it
                // and nothing runs. One already running can't be withdrawn.
                lock (q) { if (q.State == 0) { q.State = 3; return Fail("Revit was busy (a command, dialog or sync is open?) and didn't get to it in " + (limit / 1000) + " s. Nothing was done."); } }
                // A request already running gets up to 30 more minutes to finish.
                q.Done.WaitOne(1800000);   // it has already started, so wait for its answer
            }
            return q.Response ?? Fail("no answer from Revit");
        }

        sealed class Req
        {
            public string Op;
            public Dictionary<string, object> Args;
            /// <summary>
            /// Changed only under lock(q). The 0→3 switch in Handle and the 0→1 switch in Handler
            /// can't both win.
            /// </summary>
            public int State;            // 0 queued, 1 running, 2 done, 3 abandoned by a caller that timed out
            public string Response;
            /// <summary>
            /// Set once, after Response is written, which wakes the waiting pool thread.
            /// </summary>
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }
        static readonly Queue<Req> _queue = new Queue<Req>();
        static readonly object _logLock = new object();
        static DateTime _lastActive = DateTime.MinValue;

        // ------- the Revit-thread side: runs inside ExternalEvent.Raise ---------
        sealed class Handler : IExternalEventHandler
        {
            public string GetName() { return "Halo Claude link"; }
            /// <summary>
            /// Drains the whole queue in one call, so requests raised close together are all served
            /// by a single event.
            /// </summary>
            public void Execute(UIApplication app)
            {
                while (true)
                {
                    Req q;
                    lock (_queue) { if (_queue.Count == 0) break; q = _queue.Dequeue(); }
                    lock (q) { if (q.State == 3) continue; q.State = 1; }   // the caller gave up already
                    var t = DateTime.Now;
                    try
                    {
                        // Runs on Revit's thread, where the API may be used.
                        var r = Ops.Run(app, q.Op, q.Args);
                        var sb = new StringBuilder("{\"ok\":true,\"result\":").Append(r.Json);
                        if (r.Image != null) sb.Append(",\"image\":").Append(Look.Js(r.Image));
                        if (r.Warnings.Count > 0) sb.Append(",\"warnings\":").Append(J.Write(r.Warnings));
                        sb.Append(",\"ms\":").Append((int)(DateTime.Now - t).TotalMilliseconds).Append('}');
                        q.Response = sb.ToString();
                        Log(q.Op, "ok " + (int)(DateTime.Now - t).TotalMilliseconds + " ms " + Brief(q));
                    }
                    catch (Exception ex)
                    {
                        // Errors from reflected calls are unwrapped to their inner exception. A
                        // LinkError's message is passed as-is; any other error is prefixed with
                        // its type name.
                        var e = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        q.Response = Fail(e is LinkError ? e.Message : (e.GetType().Name + ": " + e.Message));
                        Log(q.Op, "failed: " + e.Message + " " + Brief(q));
                    }
                    // Response is already set before Done is signalled, so the waiter never reads
                    // an empty answer for a finished request.
                    lock (q) q.State = 2;
                    q.Done.Set();
                }
            }
        }

        /// <summary>
        /// Arguments as JSON, cut to 600 characters plus an ellipsis for the log.
        /// </summary>
        static string Brief(Req q)
        {
            var s = J.Write(q.Args);
            return s.Length > 600 ? s.Substring(0, 600) + "…" : s;
        }

        // ------- the agent's picture of an element, from anywhere (fail quietly) ---------
        static string In(XYZ p) { return p == null ? "null" : "[" + Look.N(p.X * 12) + "," + Look.N(p.Y * 12) + "," + Look.N(p.Z * 12) + "]"; }

        /// <summary>
        /// Builds one element's JSON object. Id, category, family and type always appear; name
        /// appears only when there is no type; level appears only when it resolves. Fabrication
        /// parts add service, item, spool and size. Each read is wrapped, so a failing property
        /// becomes null instead of ending the summary.
        /// </summary>
        public static string Summary(Element e, IList<string> fields)
        {
            var doc = e.Document;
            var sb = new StringBuilder("{\"id\":").Append(e.Id.ToString());
            // Runs a getter and turns any exception into null.
            Func<Func<string>, string> tryS = (Func<string> f) => { try { return f(); } catch { return null; } };
            ElementType et = null;
            try { et = doc.GetElement(e.GetTypeId()) as ElementType; } catch { }
            sb.Append(",\"category\":").Append(Look.Js(tryS(() => e.Category.Name)));
            sb.Append(",\"family\":").Append(Look.Js(et != null ? tryS(() => et.FamilyName) : null));
            sb.Append(",\"type\":").Append(Look.Js(et != null ? tryS(() => et.Name) : null));
            if (et == null) sb.Append(",\"name\":").Append(Look.Js(tryS(() => e.Name)));
            var lvl = tryS(() => (e.LevelId != ElementId.InvalidElementId) ? doc.GetElement(e.LevelId).Name : null);
            if (lvl != null) sb.Append(",\"level\":").Append(Look.Js(lvl));
            var fp = e as FabricationPart;
            if (fp != null)
                sb.Append(",\"service\":").Append(Look.Js(tryS(() => fp.ServiceName)))
                  .Append(",\"item\":").Append(Look.Js(tryS(() => fp.ItemNumber)))
                  .Append(",\"spool\":").Append(Look.Js(tryS(() => fp.SpoolName)))
                  .Append(",\"size\":").Append(Look.Js(tryS(() => fp.Size)));
            if (fields != null)
            {
                foreach (var name in fields)
                {
                    // "location" writes a point as "at", or a curve as "from" and "to", each
                    // scaled by 12 from Revit's internal feet.
                    if (name == "location")
                    {
                        var lp = e.Location as LocationPoint; var lc = e.Location as LocationCurve;
                        if (lp != null) { sb.Append(",\"at\":").Append(tryS(() => In(lp.Point)) ?? "null"); }
                        if (lc != null) { sb.Append(",\"from\":").Append(tryS(() => In(lc.Curve.GetEndPoint(0))) ?? "null").Append(",\"to\":").Append(tryS(() => In(lc.Curve.GetEndPoint(1))) ?? "null"); }
                    }
                    else if (name == "bbox")
                    {
                        BoundingBoxXYZ box = null;
                        try { box = e.get_BoundingBox(null); } catch { }
                        // The bounding box is read with no view and written as [min, max] in the
                        // same scaled units, or null.
                        sb.Append(",\"bbox\":").Append(box == null ? "null" : "[" + In(box.Min) + "," + In(box.Max) + "]");
                    }
                    else
                    {
                        Parameter p = null;
                        // Any other name is looked up on the instance first, then on its type; if
                        // neither has it, the value is null.
                        try { p = e.LookupParameter(name) ?? (et != null ? et.LookupParameter(name) : null); } catch { }
                        sb.Append(',').Append(Look.Js(name)).Append(':').Append(Look.Js(p == null ? null : Look.Value(doc, p)));
                    }
                }
            }
            return sb.Append('}').ToString();
        }

        public static void ShowEdit()
        {
            // Does nothing until a button has been assigned; any later failure leaves the button
            // as it was.
            if (EditButton == null) return;
            try
            {
                EditButton.ItemText = CanEdit ? "Claude\nCan Edit" : "Claude\nLook Only";
                EditButton.ToolTip = CanEdit ? "Claude can change this model. Each change is one step in Undo, named \"Claude: …\". Click to make Claude look only." :
                    "Claude can look (views, elements, snapshots) but not change anything. Click to let Claude make changes.";
                var large = SpoolUi.Image(CanEdit ? "claude_edit_on32" : "claude_edit_off32");
                var small = SpoolUi.Image(CanEdit ? "claude_edit_on16" : "claude_edit_off16");
                // The images are set through reflection by property name, and only when Image
                // returns one.
                if (large != null) EditButton.GetType().GetProperty("LargeImage").SetValue(EditButton, large, null);
                if (small != null) EditButton.GetType().GetProperty("Image").SetValue(EditButton, small, null);
            }
            catch { }
        }
    }

    /// <summary>Switches between letting Claude change the model and letting it only look.</summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class ClaudeEdit : IExternalCommand
    {
        /// <summary>
        /// Flips the permission, saves it as "1" or "0" so Start restores it next session, then
        /// refreshes the button and logs the change.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Link.CanEdit = !Link.CanEdit;
            SpoolUi.WriteSetting("claude_edit", Link.CanEdit ? "1" : "0");
            Link.ShowEdit();
            Link.Log("toggle", Link.CanEdit ? "Claude can edit" : "Claude looks only");
            return Result.Succeeded;
        }
    }
}
