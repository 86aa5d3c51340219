namespace Allelin;

using System.Text.Json;

/// <summary>Building and splitting the `|`-joined ids the providers hand out.</summary>
static class CloudIds
{
    public const char Separator = '|';

    /// <summary>Joins the parts of an id with the separator.</summary>
    public static string Join(params string[] parts) => string.Join(Separator, parts);

    /// <summary>Splits an id into at most `count` parts; an id with fewer parts is an item that
    /// can't be found.</summary>
    public static string[] Split(string id, int count)
    {
        string[] parts = id.Split(Separator, count);
        if (parts.Length < count) throw new CloudException(
            CloudErrorKind.NotFound, "", 0, 0, null);
        return parts;
    }
}
