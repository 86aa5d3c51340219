/*
 * Bundles an id, a success flag and a reason string into one record whose properties are set by
 * the constructor or an init.
 */
namespace Allelin;

internal sealed record CutoutResult
{
    public CutoutResult(string Id, bool Ok, string Reason)
    {
        this.Id = Id;
        this.Ok = Ok;
        this.Reason = Reason;
    }

    public string Id { get; init; }

    public bool Ok { get; init; }

    public string Reason { get; init; }

    /// <summary>
    /// Supports positional unpacking, such as var (id, ok, reason) = result, in constructor
    /// parameter order.
    /// </summary>
    public void Deconstruct(out string Id, out bool Ok, out string Reason)
    {
        Id = this.Id;
        Ok = this.Ok;
        Reason = this.Reason;
    }
}
