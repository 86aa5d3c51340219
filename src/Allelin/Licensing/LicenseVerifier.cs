namespace Allelin;

/// <summary>
/// The outcome of asking LemonSqueezy whether a licence key is good, or of
/// activating one. The key is valid, it is not, or no answer could be had.
/// The last two cases say why.
/// </summary>
internal abstract record LicenseResult
{
    /// <summary>
    /// A licence that checked out. <paramref name="InstanceId"/> is what the
    /// server hands back from an activation; it has to be stored and then
    /// quoted on every check and deactivation, or those fail with
    /// "instance_id does not exist" / "instance_id unrelated to license_key".
    /// </summary>
    public sealed record Valid(
        string Licensee,
        string InstanceId,
        string Email = "",
        int? ActivationLimit = null,
        int? ActivationUsage = null) : LicenseResult;

    public sealed record Invalid(string Reason) : LicenseResult;

    public sealed record Unavailable(string Reason) : LicenseResult;
}
