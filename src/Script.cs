using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.CSharp;

namespace SelreRel
{
    /// <summary>Runs a short C# snippet that Claude wrote on this capability.
    /// This is Claude's hand when Halo hasn't got a tool for the job: one call,
    /// build and run whatever you need, and the log comes back with the answer.
    ///
    /// It's the same rails as every other write: if the person picked "Claude
    /// Look Only" it refuses, and a snippet that changes the model runs
    /// as one transaction they can undo with one Ctrl+Z. The snippet isn't
    /// allowed to start its own transactions for that reason, and it can't save,
    /// close, sync or touch anything outside Revit, whatever it asks for.
    ///
    /// Claude writes C# 5. It's compiled against the very Revit this is
    /// running in, so it can use anything in the API that Revit has.</summary>
    public static class Script
    {
        const string Usings = "using System; using System.Collections.Generic; using System.Linq; "
            + "using System.Text; "
            + "using Autodesk.Revit.DB; using Autodesk.Revit.DB.Mechanical; "
            + "using Autodesk.Revit.DB.Plumbing; using Autodesk.Revit.DB.Electrical; "
            + "using Autodesk.Revit.DB.Structure; using Autodesk.Revit.UI; "
            + "using Autodesk.Revit.UI.Selection; using SelreRel;\n";
        static readonly Dictionary<string, MethodInfo> Cache
            = new Dictionary<string, MethodInfo>();
        public const string Language
            = "C# 5 (Revit 2023/2024: no $\"\" strings, no ?. , no => members, "
            + "no nameof, no out var)";

        static readonly string[] Never = { "SynchronizeWithCentral", ".Save(",
            "SaveAs(", "SaveAsCloudModel", ".Close(", "ExitRevit",
            "RelinquishOwnership", "Process.Start", "File.Delete", "Directory.Delete",
            "File.Move", "Directory.Move", "Registry", "WebClient", "HttpClient" };

        public static Reply Run(UIApplication app, UIDocument ui,
            Dictionary<string, object> a)
        {
            string code = J.S(a, "code", "");
            string helpers = J.S(a, "helpers", "");
            bool write = J.B(a, "write", false);
            foreach (string n in Never)
                if (code.Contains(n) || helpers.Contains(n))
                    throw new LinkError("Scripts can't use " + n.Trim('.', '(')
                        + ": Claude never saves, syncs, closes or touches files "
                        + "outside Revit.");
            // These are plain substring checks. Any mention is refused, even in a comment or a
            // string literal.
            if (code.Contains("Transaction") || helpers.Contains("Transaction"))
                throw new LinkError("Don't make transactions in the script: send write=true "
                    + "and Halo runs the whole script as one undo step.");
            if (write && !Link.CanEdit)
                throw new LinkError("Claude can only look in this Revit right now. To let "
                    + "Claude make changes, click \"Claude Look Only\" on the A & S tab so "
                    + "it says \"Claude Can Edit\".");
            // Compiling before Ops.Change means a compile error throws before any undo step is
            // opened.
            var run = Compile(code, helpers);
            var log = new ScriptOut();
            var doc = ui.Document;
            object result = null;
            Reply r;
            // A write run invokes the snippet inside Ops.Change as one transaction. A look-only
            // run invokes it outside, against a placeholder Reply.
            if (write)
                r = Ops.Change(doc, J.S(a, "title", "Claude: script"), reply =>
                    result = run.Invoke(null, new object[] { app, ui, doc, log }));
            else r = new Reply { Json = "null" };
            if (!write)
                result = run.Invoke(null, new object[] { app, ui, doc, log });
            string printed = log.Text.ToString();
            // "printed" is only added when the snippet logged something. Otherwise the JSON holds
            // just "result".
            r.Json = "{\"result\":" + J.Write(result)
                + (printed.Length > 0 ? ",\"printed\":" + Look.Js(printed) : "") + "}";
            return r;
        }

        /// <summary>
        /// The template ends the body with return null, so a snippet without a return still
        /// compiles and yields null.
        /// </summary>
        static MethodInfo Compile(string code, string helpers)
        {
            // #line puts Claude's lines back to where he wrote them, so a
            // compile error points at his code and not at this template.
            string src = Usings
                + "namespace HaloScript { public static class S {\n"
                + "public static object Run(UIApplication uiapp, UIDocument uidoc, "
                + "Document doc, ScriptOut log) {\n"
                + "#line 1\n" + code + "\n#line hidden\n;return null; }\n"
                + "#line 10001\n" + helpers + "\n#line hidden\n} }";
            string key;
            using (var sha = SHA256.Create())
            {
                key = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(src)));
                // The key is a SHA-256 of the whole generated source, so resending the same
                // snippet and helpers reuses the compiled method instead of building another
                // in-memory assembly. Cache is shared static state, so every read and write takes
                // its lock.
                lock (Cache) { MethodInfo m; if (Cache.TryGetValue(key, out m)) return m; }
            }
            var options = new Dictionary<string, string> { { "CompilerVersion", "v4.0" } };
            using (var p = new CSharpCodeProvider(options))
            {
                // /nowarn:162 silences the unreachable-code warning that the template's trailing
                // return raises when the snippet returns on its own.
                var ca = new CompilerParameters
                {
                    GenerateInMemory = true,
                    GenerateExecutable = false,
                    CompilerOptions = "/optimize /nowarn:162",
                };
                foreach (string l in new[] { "System.dll", "System.Core.dll",
                    typeof(Document).Assembly.Location, typeof(UIApplication).Assembly.Location,
                    typeof(Script).Assembly.Location })
                    ca.ReferencedAssemblies.Add(l);
                var r = p.CompileAssemblyFromSource(ca, new[] { src });
                var errs = new List<string>();
                foreach (CompilerError e in r.Errors)
                    if (!e.IsWarning) errs.Add((e.Line <= 10000
                        ? "line " + e.Line : "helpers line " + (e.Line - 10000))
                        + ": " + e.ErrorText);
                if (errs.Count > 0)
                    throw new LinkError("The C# didn't compile (" + Language + "):\n"
                        + string.Join("\n", errs.Take(15)));
                var m = r.CompiledAssembly.GetType("HaloScript.S").GetMethod("Run");
                lock (Cache) Cache[key] = m;
                return m;
            }
        }
    }
}
