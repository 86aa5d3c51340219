using System.Text.Json;

namespace Allelin;

/// What the report flow remembers between runs, in one small file. The crash prompt shows at
/// most once per crash, stays silent after “Don't ask again”, and ignores crashes older than two
/// weeks or from before the last sent report.
public sealed class BugReportState
{
    /// Last email typed, pre-filled next time.
    public string Email { get; set; } = "";
    /// Never offer the crash report again on failure.
    public bool NeverAskCrash { get; set; }
    /// The last report that actually went out; only crashes after it are offered / attached.
    /// Earliest date = nothing sent yet.
    public DateTime LastSent { get; set; } = DateTime.MinValue;
    /// The last crash already asked about. Earliest date = none offered yet.
    public DateTime CrashOffered { get; set; } = DateTime.MinValue;

    public static string PathIn(string folder) => Path.Combine(folder, "bugreport.json");

    /// Missing or unreadable ⇒ defaults: a damaged file mustn't block reporting.
    public static BugReportState Load(string folder)
    {
        try { return JsonSerializer.Deserialize<BugReportState>(File.ReadAllText(PathIn(folder)))
            ?? new BugReportState(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException) { return new BugReportState(); }
    }

    public void Save(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(PathIn(folder), JsonSerializer.Serialize(this, new JsonSerializerOptions
                { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// A crash newer than the last one offered and the last report sent, within the fortnight,
    /// while not disabled.
    public bool ShouldOffer(DateTime crash, DateTime now) =>
        !NeverAskCrash && crash > CrashOffered && crash > LastSent && crash > now.AddDays(-14);

    /// Attached automatically: a crash no older than two weeks and newer than the last sent
    /// report.
    public bool ShouldInclude(DateTime crash, DateTime now) =>
        crash > LastSent && crash > now.AddDays(-14);
}
