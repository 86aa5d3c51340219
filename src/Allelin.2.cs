using System.Text.Json;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// A call into the viewer page that answers later. The request is numbered, sent,
/// and parked here until the page's answer comes back under the same number — so
/// a call can never be answered by the wrong request, and a dead call still has a
/// fate rather than a silent hang.
/// </summary>
internal sealed class PageCalls
{
    private readonly Dictionary<int, TaskCompletionSource<PageCallResult>> _pending = new();
    private int _next;

    /// <summary>A new numbered call to send, and the task its answer will fulfil.</summary>
    public (int Id, Task<PageCallResult> Answer) Begin()
    {
        var id = ++_next;
        var source = new TaskCompletionSource<PageCallResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = source;
        return (id, source.Task);
    }

    /// <summary>
    /// Complete the call an answer names. False when no such call is pending —
    /// it already failed, or the number is stale — so the caller can ignore the
    /// duplicate.
    /// </summary>
    public bool Complete(JsonElement message)
    {
        var id = PageMessage.Int(message, "id");
        if (!_pending.Remove(id, out var source))
        {
            return false;
        }
        if (!PageMessage.Bool(message, "ok"))
        {
            var error = PageMessage.Str(message, "error");
            source.TrySetResult(PageCallResult.Failed(error.Length > 0 ? error : "The drawing view reported an error."));
            return true;
        }
        var raw = PageMessage.Str(message, "value");
        try
        {
            using var document = JsonDocument.Parse(raw.Length > 0 ? raw : "null");
            source.TrySetResult(new PageCallResult(true, document.RootElement.Clone(), ""));
        }
        catch (JsonException)
        {
            source.TrySetResult(PageCallResult.Failed("The drawing view's answer couldn't be read."));
        }
        return true;
    }

    /// <summary>Fail one call.</summary>
    public void Fail(int id, string error)
    {
        if (_pending.Remove(id, out var source))
        {
            source.TrySetResult(PageCallResult.Failed(error));
        }
    }

    /// <summary>Fail every pending call and forget them.</summary>
    public void FailAll(string error)
    {
        foreach (var source in _pending.Values)
        {
            source.TrySetResult(PageCallResult.Failed(error));
        }
        _pending.Clear();
    }

    public int Pending => _pending.Count;
}

/// <summary>
/// The saved login tokens, keyed by the sync server each was sent to. Only the
/// token is stored. The file is one small blob produced by the given
/// <see cref="IDataProtector"/>.
/// </summary>
internal sealed class FileTokenStore
{
    private readonly string _path;
    private readonly IDataProtector _protector;
    private readonly Action<string, byte[]> _write;
    private readonly Func<string, string> _key;

    public FileTokenStore(string path, IDataProtector protector, Action<string, byte[]>? write = null, Func<string, string>? key = null)
    {
        _path = path;
        _protector = protector;
        _write = write ?? WriteAtomically;
        _key = key ?? SyncServers.Normalize;
    }

    /// <summary>Where the file lives.</summary>
    public string FilePath => _path;

    public string? Get(string server)
    {
        var tokens = Load().Tokens;
        return tokens.GetValueOrDefault(_key(server));
    }

    public void Set(string server, string token)
    {
        var tokens = LoadForWrite();
        tokens[_key(server)] = token;
        Write(tokens);
    }

    public bool Remove(string server)
    {
        var tokens = LoadForWrite();
        if (!tokens.Remove(_key(server)))
        {
            return false;
        }
        Write(tokens);
        return true;
    }

    private (Dictionary<string, string> Tokens, Exception? Error) Load()
    {
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_path))
            {
                return (tokens, null);
            }
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(_protector.Unprotect(File.ReadAllBytes(_path)));
            if (data is null)
            {
                return (tokens, null);
            }
            return (new Dictionary<string, string>(data.Where(t => t.Key.Length > 0 && !string.IsNullOrEmpty(t.Value)), StringComparer.Ordinal), null);
        }
        catch (Exception error)
        {
            return (tokens, error);
        }
    }

    private Dictionary<string, string> LoadForWrite()
    {
        var (tokens, error) = Load();
        if (error is IOException || error is UnauthorizedAccessException)
        {
            throw new IOException($"The sync token file couldn't be read: {error.Message}", error);
        }
        if (error is not null)
        {
            File.Move(_path, _path + ".unreadable", overwrite: true);
        }
        return tokens;
    }

    private void Write(Dictionary<string, string> tokens)
    {
        if (tokens.Count == 0)
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
            return;
        }
        _write(_path, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens)));
    }

    private static void WriteAtomically(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>
/// No protection at all — the blob is the data, byte for byte.
/// </summary>
internal sealed class UnencryptedProtector : IDataProtector
{
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
}
