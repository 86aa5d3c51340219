using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Timer = System.Threading.Timer;

namespace Allelin
{
    /// <summary>
    /// Benchmark mode: phase timing, a live log the page and the harness write and read, and
    /// WebView2's own memory. Off unless --bench is passed.
    /// </summary>
    internal static class Bench
    {
        public static bool Enabled { get; private set; }
        public static bool DocTools { get; private set; }
        /// <summary>The sheets to time: a comma list of numbers, or "all".</summary>
        public static string? Sheets { get; private set; }
        /// <summary>The sheet being timed, as the page reports it.</summary>
        public static int? CurrentSheet { get; set; }
        public static string LogPath { get; private set; } = "";
        public static string Root { get; private set; } = "";

        private static readonly object Gate = new();
        private static StreamWriter? _log;
        private static Timer? _timeout;
        private static readonly Stopwatch Clock = new();

        public static bool Requested(string[] args) => args.Contains("--bench");

        public static void Begin(string[] args)
        {
            Enabled = true;
            Clock.Start();
            DocTools = args.Contains("--benchdoc");
            int at = Array.IndexOf(args, "--benchsheets");
            if (at >= 0)
                Sheets = at + 1 < args.Length && !args[at + 1].StartsWith("--") ? args[at + 1] : "all";
            int seconds = int.TryParse(Option(args, "--benchtimeout"), out int s) && s > 0 ? s : 1800;
            string? file = Files(args).FirstOrDefault();
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

            // A bench run keeps what it writes - recents, autosave, profiles, reports - in one
            // temporary directory of its own, away from the user's.
            Root = Path.Combine(Path.GetTempPath(), "allelin-bench", $"run-{stamp}-{Environment.ProcessId}");
            foreach ((string variable, string folder) in new[] {
                ("ALLELIN_RECENTS_DIR", "recents"),
                ("ALLELIN_AUTOSAVE_DIR", "autosave"),
                ("ALLELIN_PROFILES_DIR", "profiles"),
                ("ALLELIN_REPORTS_DIR", "reports"),
                ("ALLELIN_MCP_DIR", "mcp"),
                ("ALLELIN_SAMPLES_DEST", "samples-dest")})
            {
                string dir = Path.Combine(Root, folder);
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable(variable, dir);
            }
            string appData = Path.Combine(Root, "appdata");
            Directory.CreateDirectory(appData);
            AppSettings.UseFolderForTests(appData);
            AppSettings.ShowWelcomeAtLaunch = false;
            AppSettings.ReopenDocuments = false;
            AppSettings.AutoCheckUpdates = false;

            // A timed run must not wait on the trial notice.
            AppSettings.TrialEndNoticeShown = true;
            string? log = Option(args, "--benchlog");
            LogPath = log is { Length: > 0 } ? Path.GetFullPath(log) : Path.Combine(Path.GetTempPath(), "allelin-bench", (file != null ? Path.GetFileNameWithoutExtension(file) : "bench") + "-" + stamp + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            _log = new StreamWriter(LogPath, false, new UTF8Encoding(false)) { AutoFlush = true };

            Emit("start", new JsonObject
            {
                ["file"] = file, ["version"] = Updater.CurrentVersion.ToString(),
                ["os"] = Environment.OSVersion.VersionString, ["cpus"] = Environment.ProcessorCount,
                ["memoryMB"] = MB(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes),
                ["sheets"] = Sheets, ["doc"] = DocTools
            });
            if (file == null)
            {
                Emit("noFile", new JsonObject());
                Exit(1);
            }
            _timeout = new Timer(_ =>
            {
                Emit("timedOut", new JsonObject { ["seconds"] = seconds, ["sheet"] = CurrentSheet });
                Exit(3);
            }, null, seconds * 1000L, Timeout.Infinite);
        }

        // Options that take a value, so their value is not mistaken for the file to open.
        private static readonly string[] Valued = { "--benchsheets", "--benchlog", "--benchtimeout" };

        /// <summary>Every command-line argument that names an existing file, as a full path.</summary>
        public static List<string> Files(string[] args)
        {
            var skip = new HashSet<int>();
            for (int i = 0; i < args.Length; i++)
                if (Valued.Contains(args[i])) skip.Add(i + 1);
            return args.Where((a, i) => !skip.Contains(i) && !a.StartsWith("--") && File.Exists(a))
                       .Select(Path.GetFullPath).ToList();
        }

        private static string? Option(string[] args, string name)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length && !args[at + 1].StartsWith("--") ? args[at + 1] : null;
        }

        public static double SinceStartMs => Math.Round(Clock.Elapsed.TotalMilliseconds, 1);

        public static void Emit(string what, JsonObject fields)
        {
            fields["what"] = what;
            Line("[benchwin] " + fields.ToJsonString());
        }

        /// <summary>A console line from the page.</summary>
        public static void Page(string text) => Line("[page] " + text);

        // Disposal races the last writes; a lost tail line is not worth an exception.
        private static void Line(string line)
        {
            lock (Gate)
            {
                try { _log?.WriteLine(line); }
                catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            }
        }

        /// <summary>Starts the per-sheet clocks: every sheet, or just the named ones.</summary>
        public static string PageCall()
        {
            var options = new JsonObject { ["full"] = true, ["save"] = false, ["doc"] = DocTools };
            if (Sheets == "all")
                options["sheets"] = "all";
            else if (Sheets != null)
            {
                // Ints only: a typo in the command line cannot reach the page as script.
                var list = new JsonArray();
                foreach (string part in Sheets.Split(','))
                    if (int.TryParse(part.Trim(), out int i)) list.Add(i);
                options["sheets"] = list;
            }
            return Js.Call("bench", options);
        }

        /// <summary>
        /// Our own process plus every WebView2 process: current and peak memory, totalled by kind.
        /// </summary>
        public static JsonObject Memory(CoreWebView2? core)
        {
            var node = new JsonObject();
            using (var self = Process.GetCurrentProcess())
            {
                node["shellPrivateMB"] = MB(self.PrivateMemorySize64);
                node["shellPeakMB"] = MB(self.PeakPagedMemorySize64);
            }
            if (core == null) return node;

            IReadOnlyList<CoreWebView2ProcessInfo> processes;
            try { processes = core.Environment.GetProcessInfos(); }
            catch (Exception e) when (e is InvalidOperationException or COMException) { return node; }

            long total = 0;
            var byKind = new Dictionary<string, long>();
            var peakByKind = new Dictionary<string, long>();
            foreach (CoreWebView2ProcessInfo info in processes)
            {
                try
                {
                    using var process = Process.GetProcessById(info.ProcessId);
                    long mem = process.PrivateMemorySize64, peak = process.PeakPagedMemorySize64;
                    total += mem;
                    string? kind = info.Kind switch
                    {
                        CoreWebView2ProcessKind.Browser => "browser",
                        CoreWebView2ProcessKind.Renderer => "web",
                        CoreWebView2ProcessKind.Gpu => "gpu",
                        _ => null
                    };
                    if (kind == null) continue;
                    byKind[kind] = byKind.GetValueOrDefault(kind) + mem;
                    peakByKind[kind] = peakByKind.GetValueOrDefault(kind) + peak;
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            foreach ((string kind, long bytes) in byKind) node[kind + "FootprintMB"] = MB(bytes);
            foreach ((string kind, long bytes) in peakByKind) node[kind + "PeakMB"] = MB(bytes);
            node["webViewAllMB"] = MB(total);
            return node;
        }

        public static void ProcessFailed(CoreWebView2ProcessFailedEventArgs e)
        {
            Emit("processFailed", new JsonObject
            {
                ["kind"] = e.ProcessFailedKind.ToString(), ["reason"] = e.Reason.ToString(),
                ["exitCode"] = e.ExitCode, ["sheet"] = CurrentSheet, ["sinceStartMs"] = SinceStartMs
            });
            // Any failure but an unresponsive renderer ends the run now rather than as a timeout later.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                Exit(2);
        }

        /// <summary>Final line, close the log, and end the process, however the exit came.</summary>
        public static void Exit(int code)
        {
            Emit("exit", new JsonObject { ["code"] = code, ["sinceStartMs"] = SinceStartMs });
            lock (Gate)
            {
                try { _log?.Flush(); _log?.Dispose(); }
                catch (IOException) { }
                _log = null;
            }
            _timeout?.Dispose();
            Environment.Exit(code);
        }

        private static double MB(long bytes) => Math.Round(bytes / (1024.0 * 1024.0), 1);
    }
}
