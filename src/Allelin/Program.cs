using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Allelin
{
    static class Program
    {
        /// <summary>
        /// Set by --axdump.
        /// </summary>
        public static bool AxDump { get; private set; }

        /// <summary>
        /// True when nothing in the session should wait on the user:
        /// --shortcuts-md, --axdump, --welcome and --qa-grid all set it.
        /// </summary>
        public static bool Headless { get; private set; }

        public const string AppName = "Allelin PDF";
        public const string DataFolderName = "Allelin";
        public const string ProgId = "Allelin.pdf";
        public const string PictureProgId = "Allelin.picture";
        private const string LegacyProgId = "ElvaNor.Allelin";
        private static readonly string[] PictureExtensions = [".jpg", ".jpeg", ".png", ".tif", ".tiff"];
        private const int AsfwAny = -1;
        private const int AttachParentProcess = -1;
        private const uint ShcneAssocChanged = 0x08000000;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

        [STAThread]
        static void Main(string[] args)
        {
            // The MCP server mode owns this process outright; see McpBridge.cs.
            if (McpBridge.Requested(args))
            {
                Environment.Exit(McpBridge.Run(McpPaths.ForCurrentUser(), McpApp.LaunchForBridge));
                return;
            }

            // --bench opens only the first drawing; see Bench.
            DevSettings.Apply();

            var bench = Bench.Requested(args);
            if (bench) Bench.Begin(args);

            CrashHandlers.Install();
            // True when the host spawned this process to talk to its MCP server.
            var mcpBackground = args.Contains("--mcp-background");

            // The signature key must be pinned before any window - and so any
            // signature - exists.
            SignatureVault.Provider = new DpapiSignatureKey(
                Path.Combine(AppSettings.AppDataFolder, "signatures.key"));

            var loadWelcome = args.Contains("--welcome");
            var tourLaunch = TourLaunch.Requested(args);
            // The tour reports to the console it was started from.
            if (tourLaunch) AttachConsole(AttachParentProcess);
            // --welcome sessions must never touch the real data root.
            if (loadWelcome) RecentsStore.DevelopmentRun = true;

            bool dumpShortcutsMarkdown = args.Contains("--shortcuts-md");
            AxDump = args.Contains("--axdump");
            Headless = dumpShortcutsMarkdown || AxDump || loadWelcome
                || args.Contains("--qa-grid");
            if (dumpShortcutsMarkdown || AxDump) AttachConsole(AttachParentProcess);
            if (args.Contains("--qa-grid"))
            {
                AttachConsole(AttachParentProcess);
                Console.WriteLine("[qa-grid] " + FormGridStyle.Pane.QaDescription);
                Console.WriteLine("[qa-grid] " + FormGridStyle.Sheet.QaDescription);
                return;
            }

            if (args.Contains("--version"))
            {
                AttachConsole(AttachParentProcess);
                Console.WriteLine(UpdateFeed.VersionLine(Updater.CurrentVersion));
                return;
            }
            // One window per file argument; several can arrive in one activation.
            var openedFiles = bench
                ? Bench.Files(args).Take(1).ToList()
                : loadWelcome || mcpBackground || tourLaunch ? new List<string>()
                : args.Where(File.Exists).Select(Path.GetFullPath).ToList();

            using var singleInstance = dumpShortcutsMarkdown || AxDump
                                       || bench || tourLaunch
                ? null
                : SingleInstance.Claim();
            // File arguments are handed to an already-running instance.
            if (singleInstance == null && !dumpShortcutsMarkdown && !AxDump
                && !bench && !tourLaunch)
            {
                // The host spawned this process to run the server; it must
                // never take focus or forward files.
                if (mcpBackground) return;

                // The receiving instance must also be allowed to take the foreground,
                // otherwise Windows refuses and only the taskbar entry flashes.
                AllowSetForegroundWindow(AsfwAny);
                if (SingleInstance.Forward(SingleInstance.PipeName, openedFiles))
                    return;
            }

            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (Edition.IsPro)
                ProfileLaunch.Run();

            Chrome.Update(MainForm.IsDarkTheme);

            if (DevSettings.Root == null)
            {
                // Registration failing is a convenience loss, not a reason to
                // refuse to start.
                try { RegisterOpenWithCurrentUser(); } catch { }
            }

            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using var multiWindow = new MultiWindowContext();

            if (dumpShortcutsMarkdown)
            {
                using var window = new MainForm(multiWindow, null);
                Console.Out.Write(window.ShortcutsMarkdown(Console.Error));
                Console.Out.Flush();
                return;
            }

            if (singleInstance != null) singleInstance.Received += multiWindow.OpenForwarded;
            singleInstance?.Listen(SingleInstance.PipeName);

            bool restoredSession = false;
            if (openedFiles.Count == 0 && AppSettings.ReopenDocuments
                && !loadWelcome && !mcpBackground && !tourLaunch)
            {
                // Network paths are kept without probing the file, so a stalled
                // share cannot hold up startup.
                openedFiles.AddRange(AppSettings.SessionFiles.Where(p => IsOnNetwork(p) || File.Exists(p)));
                restoredSession = openedFiles.Count > 1;
                MainForm.PendingSessionSplits = AppSettings.SessionSplitsAtQuit.ToList();
            }

            // See AutosaveLaunch for how recovery begins.
            if (!loadWelcome && !mcpBackground && !tourLaunch)
                AutosaveLaunch.AddPending(openedFiles);

            var welcomeAtStartup = loadWelcome
                || !mcpBackground && !tourLaunch
                && openedFiles.Count == 0
                && WelcomeText.ShowWelcomeAtLaunch(false, AppSettings.ShowWelcomeAtLaunch);

            // Nothing on the background path starts telemetry. A --welcome run
            // is a development run, not a user's first launch.
            if (!mcpBackground)
            {
                Telemetry.Start(TelemetryShell(bench || loadWelcome || DevelopmentRun(args)));
            }
            if (Edition.TrialStartedThisLaunch)
            {
                Telemetry.Capture("trial_started", null);
            }

            AppSettings.UsageSink = Telemetry.Capture;
            SyncUsage.Capture = Telemetry.Capture;
            SyncUsage.Count = (kind, name) => Telemetry.Count(kind, name, 1, true);

            MainForm.StartCloud(multiWindow);
            if (!bench) McpApp.Start(multiWindow);

            // Welcome is real content, so its session takes no extra prompt
            // just because nothing else arrived.
            if (openedFiles.Count == 0 && !welcomeAtStartup && !mcpBackground && !tourLaunch)
                openedFiles.AddRange(multiWindow.AskForFiles());

            foreach (var path in openedFiles)
                multiWindow.OpenWindow(path);

            if (restoredSession)
                multiWindow.BringSessionFrontForward(AppSettings.SessionFront);

            if (welcomeAtStartup)
                multiWindow.ShowWelcome();

            // --tour plays a recorded drawing tour; see TourLaunch.
            if (tourLaunch)
                multiWindow.StartTourForDevelopment(TourLaunch.File(args));
            else if (!mcpBackground && !bench)
                multiWindow.OfferTourSoon(args);

            if (!multiWindow.Start())
            {
                // No window was opened, but an MCP-host-spawned process still
                // serves tool calls on this thread for a while.
                if (mcpBackground && McpApp.Host != null)
                {
                    using var tick = new System.Windows.Forms.Timer { Interval = 30_000 };
                    tick.Tick += (_, _) => Application.ExitThread();
                    tick.Start();
                    Application.Run();
                }

                McpApp.Stop();
                Telemetry.Finish();
                return;
            }

            Application.Run(multiWindow);

            McpApp.Stop();
            Telemetry.Finish();
        }

        private static bool DevelopmentRun(string[] args)
            => args.Any(a => a.StartsWith("--", StringComparison.Ordinal)
                && a != "--mcp-background");

        private static TelemetryApp TelemetryShell(bool testRun)
        {
            var version = Updater.CurrentVersion.ToString();
            return new TelemetryApp(
                "windows",
                "Windows",
                Environment.OSVersion.Version.ToString(),
                version,
                version,
                () => Edition.DeveloperBuild ? "developer"
                    : Edition.IsLicensed ? "licensed"
                    : Edition.InTrial ? "trial" : "view_only",
                () => Edition.InTrial ? Edition.Trial.DaysLeft : null,
                testRun || Edition.DeveloperBuild || AppSettings.UsingTestFolder,
                TelemetryPolicy);
        }

        /// <summary>
        /// The ShareUsageStatistics policy value, machine-wide first, then
        /// per-user; null when neither sets it.
        /// </summary>
        private static bool? TelemetryPolicy()
        {
            const string name = "ShareUsageStatistics";
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using var policy = hive.OpenSubKey(@"SOFTWARE\Policies\ElvaNor\Allelin");
                    object? raw = policy?.GetValue(name);
                    if (raw is int i) return i != 0;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The PDF-only open dialog.
        /// </summary>
        public static OpenFileDialog MakeOpenDialog()
        {
            var dialog = new OpenFileDialog();
            dialog.Title = "Open Drawing";
            dialog.Multiselect = true;
            dialog.Filter = "PDF drawings (*.pdf)|*.pdf|All files (*.*)|*.*";
            return dialog;
        }

        /// <summary>
        /// MakeOpenDialog's PDF-and-pictures variant.
        /// </summary>
        public static OpenFileDialog MakeOpenDocumentDialog()
        {
            var dialog = MakeOpenDialog();
            dialog.Filter =
                "PDF drawings and pictures (*.pdf; *.jpg; *.png; *.tif)|"
                + "*.pdf;*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif|"
                + "PDF drawings (*.pdf)|*.pdf|"
                + "Pictures (*.jpg; *.png; *.tif)|"
                + "*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif|"
                + "All files (*.*)|*.*";
            return dialog;
        }

        /// <summary>
        /// Registers this executable as an HKCU (current-user, no admin)
        /// "Open with" handler for .pdf and the picture extensions, without
        /// taking over the default.
        /// </summary>
        private static void RegisterOpenWithCurrentUser()
        {
            string exe = Environment.ProcessPath ?? Application.ExecutablePath;

            using RegistryKey classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;

            string? documentIconPath = DocumentIconPath();
            string documentIcon = documentIconPath != null
                ? $"\"{documentIconPath}\",0"
                : $"\"{exe}\",0";
            bool iconChanged = false;

            foreach (var id in new[] { ProgId, LegacyProgId })
            {
                if (id == LegacyProgId)
                {
                    using var existing = classes.OpenSubKey(id);
                    if (existing is null)
                        continue;
                }

                using var key = classes.CreateSubKey(id);
                key.SetValue("", "PDF Drawing");
                using (var icon = key.CreateSubKey("DefaultIcon"))
                {
                    // Only rewrite when the value actually moved - an
                    // unconditional rewrite per launch would force an icon
                    // cache refresh (SHChangeNotify, below) on every startup.
                    if (icon.GetValue("") as string != documentIcon)
                    {
                        icon.SetValue("", documentIcon);
                        iconChanged = true;
                    }
                }

                using var command = key.CreateSubKey(@"shell\open\command");
                command.SetValue("", $"\"{exe}\" \"%1\"");
            }

            using (var association = classes.CreateSubKey(@".pdf\OpenWithProgids")!)
            {
                association.SetValue(ProgId, "", RegistryValueKind.String);
                association.DeleteValue(LegacyProgId, throwOnMissingValue: false);
            }

            using (var picture = classes.CreateSubKey(PictureProgId)!)
            {
                picture.SetValue("", "Picture");

                using (var icon = picture.CreateSubKey("DefaultIcon")!)
                    icon.SetValue("", $"\"{exe}\",0");

                using (var command = picture.CreateSubKey(@"shell\open\command")!)
                    command.SetValue("", $"\"{exe}\" \"%1\"");
            }

            foreach (string extension in PictureExtensions)
            {
                using var association = classes.CreateSubKey(extension + @"\OpenWithProgids")!;
                association.SetValue(PictureProgId, "", RegistryValueKind.String);
            }

            // Explorer caches per-document-type icons; without this a changed
            // icon would keep showing the old one until a sign-out.
            if (iconChanged)
                SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// The document icon beside the executable, else a copy of the
        /// embedded one kept in the per-user data folder; null when neither
        /// can be had.
        /// </summary>
        private static string? DocumentIconPath()
        {
            try
            {
                string beside = Path.Combine(AppContext.BaseDirectory, "AllelinDocument.ico");
                if (File.Exists(beside)) return beside;

                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    DataFolderName);
                string target = Path.Combine(folder, "AllelinDocument.ico");
                using Stream? resource = typeof(Program).Assembly.GetManifestResourceStream("app/AllelinDocument.ico");
                if (resource == null) return File.Exists(target) ? target : null;

                using var buffer = new MemoryStream();
                resource.CopyTo(buffer);
                byte[] bytes = buffer.ToArray();
                if (!File.Exists(target) || !File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes))
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(target, bytes);
                }
                return target;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// True when <paramref name="path"/> is a UNC path or lies on a
        /// mapped network drive. An empty or malformed path answers false.
        /// </summary>
        internal static bool IsOnNetwork(string path)
        {
            try
            {
                if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;

                string? root = Path.GetPathRoot(path);
                return !string.IsNullOrEmpty(root)
                    && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch (Exception e) when (
                e is ArgumentException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
