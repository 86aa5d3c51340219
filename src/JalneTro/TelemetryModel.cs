namespace Allelin;

/// <summary>
/// App details common to every event, handed to <see cref="Telemetry.Start"/>.
/// </summary>
internal sealed record TelemetryApp(string Platform, string Os, string OsVersion,
    string Version, string Build, Func<string> Edition, Func<int?> TrialDaysLeft,
    bool TestRun, Func<bool?> Policy);
