using System.Text.Json;
using PostHog;
using PostHog.Library;

namespace Allelin;

/// <summary>
/// Anonymous, aggregated usage statistics.
///
/// The product promises that named files never leave the computer. This keeps
/// that promise structurally: the only event that sees a path - a document
/// opening - reduces it, on the spot, to a page band and a size band, and
/// nothing else about it is captured at all.
/// </summary>
internal static class Telemetry
{
    private static readonly object Gate = new();
    private static TelemetryApp? _app;
    private static PostHog.PostHogClient? _client;
    private static State _state = new();
    private static HashSet<string> _seen = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> Counts = [];
    private static int _documents;
    private static DateTimeOffset _sessionStart;
    private static System.Threading.Timer? _summaryTimer;
    private static TelemetryModel.Mode _mode = TelemetryModel.Mode.Off;
    [ThreadStatic] private static string? _via;
    private static string? _lastCommand;
    private static long _lastCommandAt;
    private static bool _trialEndedShown;

    /// <summary>The workplace has switched usage statistics off.</summary>
    public static bool PolicyOff => _app?.Policy() is false;

    private static string StatePath => Path.Combine(AppSettings.AppDataFolder, "telemetry.json");
    private static string Env => Environment.GetEnvironmentVariable("ALLELIN_TELEMETRY") ?? "";
    private static string Host => Environment.GetEnvironmentVariable("ALLELIN_TELEMETRY_HOST") is { Length: > 0 } h
        ? h : TelemetryConfig.Host;

    /// <summary>Call once at launch. Does nothing, properly, when it must not.</summary>
    public static void Start(TelemetryApp app) => Begin(app, launch: true);

    private static void Begin(TelemetryApp app, bool launch)
    {
        lock (Gate)
        {
            _app = app;
            _sessionStart = DateTimeOffset.UtcNow;
            _mode = TelemetryModel.Decide(Env, TelemetryConfig.ProjectKey,
                AppSettings.ShareUsageStatistics, app.Policy(), app.TestRun);
            if (_mode == TelemetryModel.Mode.Off) return;

            Load();
            _client ??= MakeClient(_mode);

            bool first = _state.InstallId.Length == 0;
            if (first) _state.InstallId = Guid.NewGuid().ToString();
            if (first) Send("app_installed");
            if (launch) Send("app_launched");
            Save();

            // A long session still reports - otherwise it appears once, at a
            // launch, and a working day is invisible.
            _summaryTimer?.Dispose();
            _summaryTimer = new System.Threading.Timer(_ => { lock (Gate) QueueSummary(); },
                null, TelemetryConfig.SummaryEvery, TelemetryConfig.SummaryEvery);
        }
    }

    private static PostHog.PostHogClient MakeClient(TelemetryModel.Mode mode)
    {
        var options = new PostHogOptions
        {
            ProjectToken = TelemetryConfig.ProjectKey.Length > 0
                ? TelemetryConfig.ProjectKey : "phc_print",
            HostUrl = new Uri(Host),
            // Client-side: capture arrives as a command comes back, and the
            // person may never have identified yet.
            IsServer = false,
            FlushInterval = TelemetryConfig.SendEvery,
            MaxQueueSize = TelemetryConfig.QueueLimit
        };
        if (mode == TelemetryModel.Mode.Print)
            options.BeforeSend = e =>
            {
                Console.Error.WriteLine($"[telemetry] {e.EventName} {JsonSerializer.Serialize(e.Properties)}");
                return null; // never sent
            };
        return new PostHog.PostHogClient(Microsoft.Extensions.Options.Options.Create(options),
            featureFlagCache: null, httpClientFactory: null, taskScheduler: null,
            timeProvider: null, loggerFactory: null);
    }

    /// <summary>Called on the way out. Brings the remainder, bounded: an
    /// unreachable host must not hold a dialog up.</summary>
    public static void Finish()
    {
        PostHog.PostHogClient? client;
        lock (Gate)
        {
            if (_mode == TelemetryModel.Mode.Off) return;
            _summaryTimer?.Dispose();
            QueueSummary();
            Save();
            client = _client;
        }
        if (client is null) return;
        try { Task.Run(client.FlushAsync).Wait(TelemetryConfig.QuitLimit); }
        catch (Exception) { }
    }

    /// <summary>The setting changed. Says goodbye before switching off, and
    /// starts cleanly if switched on later.</summary>
    public static void SettingChanged(bool on)
    {
        var app = _app;
        if (app is null) return;
        if (!on)
        {
            PostHog.PostHogClient? c;
            lock (Gate)
            {
                if (_mode == TelemetryModel.Mode.Off) return;
                Send("usage_statistics_turned_off");
                _summaryTimer?.Dispose();
                Counts.Clear();
                _mode = TelemetryModel.Mode.Off;
                c = _client;
            }
            if (c is not null) Task.Run(() => c.FlushAsync());
        }
        else if (_mode == TelemetryModel.Mode.Off)
        {
            Begin(app, launch: false);
        }
    }

    /// <summary>
    /// Count something. The name becomes part of the event, so it is
    /// constrained to a fixed vocabulary - the caller never supplies free text,
    /// and a path is never passed at all. <paramref name="firstUse"/> decides
    /// whether a first real use is noticed or merely tallied; both are once
    /// per person, then tallied for the day.
    /// </summary>
    public static void Count(string kind, string name, int amount = 1, bool firstUse = true)
    {
        string key = TelemetryModel.Key(name);
        if (key.Length == 0) return;
        string full = $"{kind}_{key}";
        lock (Gate)
        {
            if (_mode == TelemetryModel.Mode.Off) return;
            Counts[full] = Counts.GetValueOrDefault(full) + Math.Max(1, amount);
            if (firstUse && _seen.Add(full))
            {
                _state.Seen.Add(full); // persisted too - once means once
                Send("feature_first_used", new Dictionary<string, object?> { ["feature"] = full });
                Save();
            }
        }
    }

    /// <summary>How the person got there, set only around a key press, so
    /// toolbar, keyboard and menu can be told apart. Thread-local: only ever
    /// engaged on the UI thread.</summary>
    public static string CurrentVia => _via ?? "menu";

    public static ViaScope Via(string via) => new(via);
    public readonly struct ViaScope : IDisposable
    {
        private readonly string? _was;
        public ViaScope(string via) { _was = _via; _via = via; }
        public void Dispose() => _via = _was;
    }

    /// <summary>
    /// The identifier is whichever a Ribbon/QAT/MenuBar invalidation last
    /// carried. Classic menu items have no identifier, so the caller passes
    /// the captured <c>Command</c> input verbatim as <paramref name="other"/>,
    /// which is bounded here.
    /// </summary>
    public static void Command(string? id, string? other, string? via = null)
    {
        if (id is { Length: > 0 })
        {
            Count("command", id);
            lock (Gate) { _lastCommand = id; _lastCommandAt = Environment.TickCount64; }
        }
        else if (TelemetryModel.Key(other).Length > 0)
        {
            Count("command_other", other!);
        }
        else return;
        Count("command_via", via ?? CurrentVia, firstUse: false);
    }

    /// <summary>The command under way right now, if any. Read by the licence
    /// sheet's own telemetry: a paywall open inside a few seconds of a
    /// disabled command is the same act, and the programmatic paths (start
    /// screen, tools gate) carry no id of their own.</summary>
    public static string? RecentCommand
    {
        get
        {
            lock (Gate)
                return _lastCommand is null || Environment.TickCount64 - _lastCommandAt >= 3000 ? null : _lastCommand;
        }
    }

    // ----------------------------- sales-relevant ---------------------------

    /// <summary>A paywall reached: which instrument showed it, and the command
    /// that led there. The two together are the whole funnel - without them a
    /// paywall count says nothing about demand or about friction.</summary>
    public static void UpgradePromptShown(string where, string? command = null)
    {
        var p = new Dictionary<string, object?> { ["where"] = where };
        command ??= where == "gated_command" ? RecentCommand : null; // whatever was under way
        if (command is { Length: > 0 }) p["command"] = command;
        Capture("upgrade_prompt_shown", p);
        if (where == "trial_ended") TrialEndedShown();
    }

    public static void BuyClicked(string where) =>
        Capture("buy_clicked", new Dictionary<string, object?> { ["where"] = where });

    /// <summary>Once per session even if the window is reopened.</summary>
    public static void TrialEndedShown()
    {
        lock (Gate)
        {
            if (_trialEndedShown) return;
            _trialEndedShown = true;
        }
        Capture("trial_ended_shown");
    }

    public static void LicenseWindowOpened(bool entering)
    {
        Capture("license_window_opened");
        if (entering) Capture("license_key_entry_opened");
    }

    public static void ActivationFailed(LicenseResult result)
    {
        string? code = result switch
        {
            LicenseResult.Invalid i => TelemetryModel.ActivationFailure(i.Reason, false),
            LicenseResult.Unavailable u => TelemetryModel.ActivationFailure(u.Reason, true),
            _ => null // cancelled: nothing failed
        };
        if (code is not null) Capture("license_activation_failed", new Dictionary<string, object?> { ["reason"] = code });
    }

    /// <summary>Size and page count arrive here. The path is reduced to a size
    /// band inside this method and never travels with the event.</summary>
    public static void DocumentOpened(int pages, string? path)
    {
        if (_mode == TelemetryModel.Mode.Off) return;
        Task.Run(() => DocumentOpenedNow(pages, path));
    }

    private static void DocumentOpenedNow(int pages, string? path)
    {
        long? bytes = null;
        try { if (path is not null && File.Exists(path)) bytes = new FileInfo(path).Length; }
        catch (Exception) { }
        lock (Gate)
        {
            if (_mode == TelemetryModel.Mode.Off) return;
            _documents++;
            Dictionary<string, object?> props = new() { ["pages_band"] = TelemetryModel.PagesBand(pages) };
            if (TelemetryModel.SizeBand(bytes) is { } band) props["size_band"] = band;
            Send("document_opened", props);
        }
    }

    /// <summary>Anything else, by name. Named shapes only - passing a value
    /// here is how a path would get in, and reviews should refuse it.</summary>
    public static void Capture(string name, IReadOnlyDictionary<string, object?>? properties = null)
    {
        lock (Gate)
        {
            if (_mode == TelemetryModel.Mode.Off) return;
            Send(name, properties);
        }
    }

    /// <summary>
    /// Tie the instance to a person, and group them by firm. Sent once per
    /// change of either, so an early event is rewritten to the person when we
    /// first know who they are - without this a funnel stops where it gets
    /// interesting.
    /// </summary>
    public static void Identify(string? email, string? licensee, bool activated,
        int? limit = null, int? usage = null)
    {
        lock (Gate)
        {
            if (_mode == TelemetryModel.Mode.Off || _client is not { } c) return;
            string? addr = TelemetryModel.Email(email);
            var firm = TelemetryModel.Firm(email, licensee);

            if (addr is not null && addr != _state.Email)
            {
                var set = new Dictionary<string, object?> { ["email"] = addr };
                if (licensee?.Trim() is { Length: > 0 } name) set["name"] = name;
                if (firm is { } f) set["firm"] = f.Name; // queryable as a property too
                var props = Common();
                props["$anon_distinct_id"] = _state.Email ?? _state.InstallId; // link, then become
                props["$set"] = set;
                c.Capture(addr, "$identify", props); // calling capture with a distinct id IS identifying
                _state.Email = addr;
            }

            if (firm is { } fg && (fg.Key != _state.FirmKey || fg.Name != _state.FirmName))
            {
                _state.FirmKey = fg.Key;
                _state.FirmName = fg.Name;
                Dictionary<string, object?> set = new() { ["name"] = fg.Name };
                if (fg.Key.Contains('.')) set["domain"] = fg.Key; // person firms have no domain
                Dictionary<string, object?> gp = Common();
                gp["$group_type"] = "firm";
                gp["$group_key"] = fg.Key;
                gp["$group_set"] = set;
                c.Capture(DistinctId, "$groupidentify", gp);
            }

            if (activated) Send("license_activated", TelemetryModel.SeatsProperties(limit, usage));
            Save();
        }
    }

    private static string DistinctId => _state.Email ?? _state.InstallId;

    private static Dictionary<string, object?> Common()
    {
        var app = _app!;
        Dictionary<string, object?> p = new()
        {
            ["$os"] = app.Os,
            ["$os_version"] = app.OsVersion,
            ["$app_version"] = app.Version,
            ["$app_build"] = app.Build,
            ["platform"] = app.Platform,    // editor, viewer or free, at the moment of sending
            ["edition"] = app.Edition()
        };
        if (app.TrialDaysLeft() is { } d) p["trial_days_left"] = d;
        if (_state.FirmKey is { } f) p["$groups"] = new Dictionary<string, object?> { ["firm"] = f };
        return p;
    }

    private static void Send(string name, IReadOnlyDictionary<string, object?>? extra = null)
    {
        var client = _client;
        if (client is null) return;
        var props = Common();
        if (extra is not null) foreach (var (k, v) in extra) if (v is not null) props[k] = v;
        client.Capture(DistinctId, name, props);
    }

    private static void QueueSummary()
    {
        if (_mode == TelemetryModel.Mode.Off) return;
        var now = DateTimeOffset.UtcNow;
        if (Counts.Count == 0 && _documents == 0 && now - _sessionStart < TimeSpan.FromMinutes(1)) return;
        Dictionary<string, object?> p = new()
        {
            ["duration_minutes"] = (int)Math.Round((now - _sessionStart).TotalMinutes),
            ["documents_opened"] = _documents
        };
        foreach (var (k, v) in Counts.OrderBy(c => c.Key, StringComparer.Ordinal)) p[k] = v;
        Send("session_summary", p);
        Counts.Clear();
        _documents = 0;
        _sessionStart = now;
    }

    private sealed class State
    {
        public string InstallId { get; set; } = "";
        public string? Email { get; set; }
        public string? FirmKey { get; set; }
        public string? FirmName { get; set; }
        public List<string> Seen { get; set; } = [];
    }

    private static void Load()
    {
        try
        {
            if (File.Exists(StatePath))
                _state = System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new();
        }
        catch (Exception) { _state = new(); }
        _seen = new(_state.Seen, StringComparer.Ordinal);
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            string tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_state));
            File.Move(tmp, StatePath, overwrite: true); // whole file or nothing
        }
        catch (Exception) { }
    }
}
