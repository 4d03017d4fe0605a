using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// Static state in the add-in is per process and each test starts its own stand-in Revit, but
// HALO_JOB and friends are environment settings: keep the tests in one line.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Halo.Tests
{
    /// <summary>
    /// The stand-in Revit (stubs/Revit) run as a user runs it, in its own process, loading the
    /// add-in from a fresh copy of its build folder (Halo.addin beside Halo.dll).
    /// </summary>
    public sealed class RevitProcess : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Home = Path.Combine(Path.GetTempPath(), "halo-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Addins, Cloud;
        readonly Process _p;
        readonly StringBuilder _out = new StringBuilder();
        readonly Dictionary<string, string> _env;
        readonly string[] _models;

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "Halo.csproj"))) d = d.Parent;
            return d.FullName;
        }

        public static string Model(string name) { return Path.Combine(Root, "stubs", "models", name); }

        /// <param name="env">settings for this Revit (HALO_JOB, REVIT_STANDIN_USER …); HOME and the
        /// cloud folder are fresh for each run.</param>
        public RevitProcess(Dictionary<string, string> env = null, params string[] models) : this(null, env, null, models) { }

        /// <param name="seed">called with the cloud folder before Revit starts (see SeedCloud).</param>
        RevitProcess(string home, Dictionary<string, string> env, Action<string> seed, string[] models)
        {
            if (home != null) Home = home;
            _env = env;
            _models = models;
            Addins = Path.Combine(Home, "addins");
            Cloud = Path.Combine(Home, "cloud");
            Directory.CreateDirectory(Addins);
            Directory.CreateDirectory(Cloud);
            if (seed != null) seed(Cloud);
            foreach (string f in new[] { "Halo.dll", "Halo.addin" })
                if (!File.Exists(Path.Combine(Addins, f))) File.Copy(Path.Combine(Root, "bin", f), Path.Combine(Addins, f));
            var si = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs", "Revit", "bin", "Revit.exe") + "\" \"" + Addins + "\""
                + string.Concat(models.Select(m => " \"" + m + "\"")))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            si.EnvironmentVariables["HOME"] = Home;
            si.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            si.EnvironmentVariables["REVIT_STANDIN_CLOUD"] = Cloud;
            foreach (string k in new[] { "HALO_JOB", "REVIT_STANDIN_USER", "OneDrive", "OneDriveCommercial" }) si.EnvironmentVariables.Remove(k);
            if (env != null) foreach (var kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
            _p = Process.Start(si);
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        public void Send(string line) { _p.StandardInput.WriteLine(line); _p.StandardInput.Flush(); }

        /// <summary>Types a command and waits until what Revit prints holds <paramref name="text"/>,
        /// counting only what it printed after the command. Returns that new output.</summary>
        public string Do(string line, string text, int seconds = 30)
        {
            int from = Output.Length;
            Send(line);
            return WaitFor(text, seconds, from);
        }

        public string WaitFor(string text, int seconds = 30, int from = 0)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                string o = Output;
                if (o.IndexOf(text, from, StringComparison.Ordinal) >= 0) return o.Substring(from);
                if (_p.HasExited && Output.Length == o.Length) break;
                Thread.Sleep(30);
            }
            throw new Xunit.Sdk.XunitException("Revit didn't print '" + text + "'. It printed:\n" + Output);
        }

        /// <summary>Waits for Revit to end by itself (a job posts ExitRevit).</summary>
        public void WaitForExit(int seconds = 60)
        {
            if (!_p.WaitForExit(seconds * 1000)) throw new Xunit.Sdk.XunitException("Revit didn't exit. It printed:\n" + Output);
            _p.WaitForExit();
        }

        public bool HasExited { get { return _p.HasExited; } }

        /// <summary>Quits this Revit and starts another on the same add-ins folder (what the add-in
        /// saved beside Halo.dll stays), with the same settings and models. Dispose the new one
        /// first: it deletes the folder.</summary>
        public RevitProcess Restart()
        {
            Do("quit", "Revit closed");
            _p.WaitForExit();
            return new RevitProcess(Home, _env, null, _models);
        }

        /// <summary>Runs a job ticket through Revit, as Halo's desktop app does, and returns the
        /// progress file once Revit has exited.</summary>
        public static string Job(string ticket, Dictionary<string, string> env = null, Action<RevitProcess> during = null, Action<string> seed = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "halo-job-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "job.txt");
            try
            {
                File.WriteAllText(path, ticket);
                var all = new Dictionary<string, string>(env ?? new Dictionary<string, string>()) { { "HALO_JOB", path } };
                using (var r = new RevitProcess(null, all, seed, new string[0]))
                {
                    if (during != null) during(r);
                    r.WaitForExit();
                    Assert.Contains("Revit closed", r.Output);
                }
                return File.ReadAllText(Path.Combine(dir, "job.progress.txt"));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>A seed for Job: puts a model file in the cloud folder as the cloud model
        /// <paramref name="model"/> of project <paramref name="project"/>. Seeds add up with +.</summary>
        public static Action<string> SeedCloud(string project, string model, string file)
        {
            return cloud =>
            {
                Directory.CreateDirectory(Path.Combine(cloud, project));
                File.Copy(file, Path.Combine(cloud, project, model + ".json"));
            };
        }

        /// <summary>The RESULT line's fields: status, message, details.</summary>
        public static string[] Result(string progress)
        {
            var lines = progress.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Split('\t')[1] == "RESULT").ToList();
            Assert.Single(lines);
            return lines[0].Split('\t').Skip(2).ToArray();
        }

        public void Dispose()
        {
            try { if (!_p.HasExited) { Send("quit"); if (!_p.WaitForExit(10000)) _p.Kill(); } } catch { }
            try { Directory.Delete(Home, true); } catch { }
        }
    }
}
