using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Allelin;

internal sealed record CloudSend
{
    public bool Auth { get; init; } = true;
    public bool Retry { get; init; } = true;
    public bool Stream { get; init; }
    public Func<HttpStatusCode, bool>? Accept { get; init; }
    public TimeSpan? Timeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Metadata/list request: 60s ceiling. A hung socket can never park the done dialog.</summary>
    public static readonly CloudSend Default = new();

    /// <summary>Upload/download: never time out during the transfer; cancellation is the UI's Cancel.</summary>
    public static readonly CloudSend Transfer = new() { Timeout = null };
}

/// <summary>
/// Runs one request through the token, timeout and retry handling: a 401 gets one token refresh and one replay,
/// and transient statuses are retried after each <see cref="Backoff"/> delay, up to one attempt more than there
/// are delays. The factory is called once per attempt, because an <see cref="HttpRequestMessage"/> cannot be sent twice.
/// </summary>
internal sealed class CloudTransport
{
    public delegate Task<string?> TokenSource(string? rejected, CancellationToken ct);

    public static readonly IReadOnlyList<TimeSpan> Backoff = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)];

    private readonly TokenSource _token;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public HttpClient Http { get; }

    public CloudTransport(HttpClient http, TokenSource token, Func<TimeSpan, CancellationToken, Task>? delay = null)
    { Http = http; _token = token; _delay = delay ?? Task.Delay; }

    /// <summary>Sends through the retry and replay handling. The response <b>must be disposed</b> by the caller.</summary>
    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, CancellationToken ct,
        CloudSend? send = null)
    {
        try { return await SendCoreAsync(make, ct, send).ConfigureAwait(false); }
        catch (Exception x) when (x is not CloudException) { throw CloudException.From(x); }
    }

    private async Task<HttpResponseMessage> SendCoreAsync(Func<HttpRequestMessage> make,
        CancellationToken ct, CloudSend? send)
    {
        send ??= CloudSend.Default;
        string? bearer = null;
        string? rejected = null;
        var reauthed = false;
        for (var attempt = 1; ; attempt++)
        {
            if (send.Auth)
            {
                bearer = await _token(rejected, ct).ConfigureAwait(false);
                rejected = null;
            }

            HttpResponseMessage response;
            CancellationTokenSource? slice = null;
            try
            {
                if (send.Timeout is { } ceiling)
                {
                    // the per-request ceiling, counted from the start of this attempt
                    slice = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    slice.CancelAfter(ceiling);
                }
                var request = make();
                if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                request.Headers.TryAddWithoutValidation("User-Agent", CloudHttp.UserAgent);
                response = await Http.SendAsync(request,
                    send.Stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead,
                    slice?.Token ?? ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (slice is { IsCancellationRequested: true } && !ct.IsCancellationRequested)
            {
                throw new CloudException(CloudErrorKind.Timeout, "", 0, 0, null);      // the ceiling expired
            }
            catch (OperationCanceledException)
            { throw new CloudException(CloudErrorKind.Cancelled, "", 0, 0, null); }
            catch (HttpRequestException x)
            { throw new CloudException(CloudErrorKind.Network, x.Message, 0, 0, x); }
            finally
            { slice?.Dispose(); }

            var status = (int)response.StatusCode;
            var http = (HttpStatusCode)status;
            if (http == HttpStatusCode.Unauthorized && send.Auth && !reauthed) { reauthed = true; rejected = bearer; response.Dispose(); continue; }
            var accepted = send.Accept is { } both ? both(http) : status is >= 200 and < 300;
            if (accepted || !send.Retry || attempt >= Backoff.Count + 1) return response;
            if (!Cloud.IsTransient(status)) return response;
            response.Dispose();
            await Wait(Backoff[attempt - 1], ct).ConfigureAwait(false);
        }
    }

    private async Task Wait(TimeSpan wait, CancellationToken ct)
    {
        try { await _delay(wait, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw new CloudException(CloudErrorKind.Cancelled, "", 0, 0, null); }
    }

    /// <summary>Status → the kind and the user-readable message taken from the body.</summary>
    public static CloudException Error(HttpStatusCode status, string body) => (int)status switch
    {
        401 => new CloudException(CloudErrorKind.SignedOut, CloudJson.ErrorMessage(body), 401, 0, null),
        404 => new CloudException(CloudErrorKind.NotFound, CloudJson.ErrorMessage(body), 404, 0, null),
        409 or 412 => new CloudException(CloudErrorKind.Conflict, CloudJson.ErrorMessage(body), (int)status, 0, null),
        413 => new CloudException(CloudErrorKind.TooLarge, CloudJson.ErrorMessage(body), 413, 0, null),
        _ => new CloudException(CloudErrorKind.Http, CloudJson.ErrorMessage(body), (int)status, 0, null),
    };

    /// <summary>Sends and parses the response body; an empty body reads as an empty object.</summary>
    public async Task<JsonDocument> JsonAsync(Func<HttpRequestMessage> make, CancellationToken ct, CloudSend? send = null)
    {
        using var response = await SendAsync(make, ct, send).ConfigureAwait(false);
        string text;
        try { text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch (IOException x) { throw new CloudException(CloudErrorKind.Network, x.Message, 0, 0, x); }
        catch (Exception x) when (x is not CloudException) { throw CloudException.From(x); }
        try { return JsonDocument.Parse(text.Length > 0 ? text : "{}"); }
        catch (JsonException x) { throw new CloudException(CloudErrorKind.Http, "The service's answer couldn't be read", (int)response.StatusCode, 0, x); }
    }

    public Task<JsonDocument> GetJsonAsync(string url, CancellationToken ct, Action<HttpRequestMessage>? headers = null)
        => JsonAsync(() => { var request = new HttpRequestMessage(HttpMethod.Get, url); headers?.Invoke(request); return request; }, ct);

    /// <summary>Sends a JSON body with the given <paramref name="mediaType"/>.</summary>
    public Task<JsonDocument> SendJsonAsync(HttpMethod method, string url, System.Text.Json.Nodes.JsonNode? body,
        CancellationToken ct, string mediaType = "application/json", Action<HttpRequestMessage>? headers = null, CloudSend? send = null)
        => JsonAsync(() =>
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null) request.Content = JsonBody(body, mediaType);
            headers?.Invoke(request);
            return request;
        }, ct, send);

    /// <summary>The JSON body: compact writer, UTF-8, named media type.</summary>
    public static StringContent JsonBody(System.Text.Json.Nodes.JsonNode body, string mediaType = "application/json")
    {
        var content = new StringContent(body.ToJsonString(), Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        if (mediaType == "application/json") content.Headers.ContentType.CharSet = "utf-8";
        return content;
    }

    /// <summary>
    /// Streams the body to <c>destination + ".download"</c> and moves it into place only when complete. The temporary
    /// file is removed on cancel, network error or a length short of the expected one, so the destination only
    /// ever holds a whole download.
    /// </summary>
    public async Task<long> DownloadAsync(Func<HttpRequestMessage> make, string destination, long? expected,
        IProgress<CloudProgress>? progress, CancellationToken ct, bool auth = true,
        Action<HttpResponseMessage>? headers = null)
    {
        using var response = await SendAsync(make, ct, CloudSend.Transfer with { Auth = auth, Stream = true }).ConfigureAwait(false);
        headers?.Invoke(response);
        var total = response.Content.Headers.ContentLength ?? expected;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temp = destination + ".download";
        long done = 0;
        try
        {
            using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                progress?.Report(new CloudProgress(0, total));
                int n;
                while ((n = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    progress?.Report(new CloudProgress(done, total));
                }
                await file.FlushAsync(ct).ConfigureAwait(false);
            }
            if (total is { } expectedLength && expectedLength != done)
                throw new CloudException(CloudErrorKind.Network, "the download stopped before the end", 0, 0, null);
            File.Move(temp, destination, overwrite: true);
            return done;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { TryDelete(temp); throw new CloudException(CloudErrorKind.Cancelled, "", 0, 0, null); }
        catch (Exception x) when (x is HttpRequestException or IOException)
        { TryDelete(temp); throw new CloudException(CloudErrorKind.Network, x.Message, 0, 0, x); }
        catch (Exception x) { TryDelete(temp); throw CloudException.From(x); }
    }

    internal static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { /* cleanup must not hide the real error */ } }
}

/// <summary>
/// The request body as a file slice: <c>Content-Length</c> is set, <c>TryComputeLength</c> is true, and the seek is
/// absolute every time, so the same content can be sent again on a retry.
/// </summary>
internal sealed class FileSliceContent : HttpContent
{
    private readonly string _path;
    private readonly long _offset;
    private readonly long _length;
    private readonly Action<long>? _sent;

    public FileSliceContent(string path, long offset, long length, Action<long>? sent = null,
        string mediaType = "application/octet-stream")
    {
        _path = path; _offset = offset; _length = length; _sent = sent;
        Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        Headers.ContentLength = length;
    }

    public static FileSliceContent Whole(string path, Action<long>? sent = null, string mediaType = "application/octet-stream")
        => new(path, 0, new FileInfo(path).Length, sent, mediaType);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);

    protected async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
    {
        using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        file.Seek(_offset, SeekOrigin.Begin);
        var buffer = new byte[81920];
        var left = _length;
        long sent = 0;
        while (left > 0)
        {
            var n = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct).ConfigureAwait(false);
            if (n == 0) throw new IOException("The file got shorter while it was uploading.");
            await stream.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            left -= n;
            sent += n;
            _sent?.Invoke(sent);
        }
    }

    protected override bool TryComputeLength(out long length) { length = _length; return true; }
}

/// <summary>Which upload path a provider takes for a given size.</summary>
internal readonly record struct CloudUploadPlan(CloudUploadMode Mode, long ChunkSize);

internal static class CloudUploadRules
{
    public const long MiB = 1_048_576;
    public const long GraphUnit = 320 * 1024;      // the 320 KiB fragment unit Graph demands

    /// <summary>Largest body one request may carry directly; above it is the chunked branch.</summary>
    public static long SimpleLimit(CloudProvider p) => p switch
    {
        CloudProvider.Acc => -1,                    // no ceiling: chunked from byte zero by rule
        CloudProvider.Procore => long.MaxValue,     // always one single upload request
        CloudProvider.Dropbox => 150 * MiB,
        CloudProvider.Box => 50 * MiB,
        CloudProvider.OneDrive => 4 * MiB,
        _ => 5 * MiB,
    };

    /// <summary>Constant chunk sizes: Drive 8 MiB, Dropbox 48 MiB, Box 8 MiB, OneDrive 10 MiB, ACC 100 MiB.</summary>
    public static long ChunkSize(CloudProvider p) => p switch
    {
        CloudProvider.Acc => 100 * MiB,
        CloudProvider.Dropbox => 48 * MiB,
        CloudProvider.Box => 8 * MiB,
        CloudProvider.OneDrive => 10 * MiB,
        CloudProvider.GoogleDrive => 8 * MiB,
        _ => 0,
    };

    public static CloudUploadPlan Plan(CloudProvider p, long size)
        => size > SimpleLimit(p) ? new CloudUploadPlan(CloudUploadMode.Chunked, ChunkSize(p)) : new CloudUploadPlan(CloudUploadMode.Simple, 0);

    /// <summary>The part boundaries of a length (offset, size); the last part is the shorter one.</summary>
    public static IReadOnlyList<(long Offset, long Size)> Chunks(long size, long chunk)
    {
        if (chunk <= 0) throw new ArgumentOutOfRangeException(nameof(chunk));
        var result = new List<(long, long)>();
        for (long at = 0; at < size; at += chunk) result.Add((at, Math.Min(chunk, size - at)));
        if (result.Count == 0) result.Add((0, 0));      // an empty file is still one (empty) part
        return result;
    }

    public static int PartCount(long size, long chunk) => Math.Max(1, (int)((size + chunk - 1) / chunk));

    /// <summary>Graph refuses any fragment unaligned to the 320 KiB unit.</summary>
    public static bool GraphAligned(long chunk) => chunk > 0 && chunk % GraphUnit == 0;
}
