using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Allelin;

/// <summary>Downloads, verifies and installs a new version of the app.</summary>
internal sealed class Updater : IDisposable
{
    /// <summary>Checked at most once a day.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>Generous enough for the archive, and a damaged feed can't be enormous.</summary>
    private const long MaxDownload = 500 * 1024 * 1024;

    public const string ExeName = "AllelinPDF.exe";

    /// <summary>How long one attempt at the feed may take before it's abandoned.</summary>
    private static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Any transferred chunk restarts this, so a slow but healthy download succeeds.</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly MultiWindowContext _context;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15_000 };
    private bool _checking;
    private bool _cleaned;

    /// <summary>Set while a check's window is showing, so one never piles windows on another.</summary>
    private UpdateForm? _form;

    public static Version CurrentVersion
        => UpdateFeed.Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>The folder the installed copy can write to.</summary>
    public static string LocalFolder
        => DevSettings.LocalFolder(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Allelin"));

    private static string UpdateFolder => Path.Combine(LocalFolder, "Update");

    public Updater(MultiWindowContext context)
    {
        _context = context;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>Once a day, quietly, while the app is open.</summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (Bench.Enabled)
        {
            return;
        }
        _timer.Interval = 3_600_000;

        if (!_cleaned && _form is null)
        {
            _cleaned = true;
            try
            {
                if (Directory.Exists(UpdateFolder))
                {
                    Directory.Delete(UpdateFolder, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The previous update is still being finished by the installer; it'll go next time.
            }
        }

        if (!AppSettings.AutoCheckUpdates
            || (AppSettings.LastUpdateCheck is { } last && DateTimeOffset.UtcNow - last < CheckInterval))
        {
            return;
        }

        try
        {
            await CheckAsync(null);
        }
        catch (Exception ex)
        {
            // The automatic check never says anything; "Help → Check for Updates" reports failures.
            CrashLog.RecordError("update check", ex);
        }
    }

    /// <summary><paramref name="owner"/> is <see langword="null"/> for the automatic check.</summary>
    public async Task CheckAsync(System.Windows.Forms.Form? owner)
    {
        // One at a time, and a second window can't start its own check while this one has its window
        // open. A click brings that window forward instead; the quiet daily check just waits.
        if (_form is { IsDisposed: false } open)
        {
            if (owner is not null)
            {
                open.Show();
                open.Activate();
            }
            return;
        }
        if (_checking)
        {
            return;
        }
        if (!UpdateFeed.Configured)
        {
            if (owner is not null)
            {
                Tell(owner, "This build can't check for updates. New versions will be on www.pdf-tools.example.",
                     System.Windows.Forms.MessageBoxIcon.Information);
            }
            return;
        }

        _checking = true;
        if (owner is not null)
        {
            owner.UseWaitCursor = true;
        }
        try
        {
            var update = await FetchAsync();
            AppSettings.LastUpdateCheck = DateTimeOffset.UtcNow;

            if (!UpdateFeed.IsNewer(update.Version, CurrentVersion))
            {
                if (owner is not null)
                {
                    Tell(owner,
                         $"You're up to date.\n\n{Edition.DisplayName} {CurrentVersion.ToString(Digits(CurrentVersion))} is the latest version.",
                         System.Windows.Forms.MessageBoxIcon.Information);
                }
                return;
            }
            if (update.MinimumOS is { } minimum
                && UpdateFeed.Normalize(Environment.OSVersion.Version) < minimum)
            {
                if (owner is not null)
                {
                    Tell(owner,
                         $"Version {update.VersionText} is available, but it needs Windows {minimum.ToString(Digits(minimum))} or later.",
                         System.Windows.Forms.MessageBoxIcon.Information);
                }
                return;
            }
            if (owner is null && AppSettings.SkippedUpdateVersion == update.VersionText)
            {
                return;
            }

            _form = new UpdateForm(this, update);
            _form.FormClosed += (_, _) => _form = null;
            _form.Show();
            _form.Activate();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or FormatException
                                        or IOException or InvalidOperationException)
        {
            if (owner is not null)
            {
                Tell(owner,
                     "Couldn't check for updates. Check your internet connection and try again.\n\n"
                     + (ex is OperationCanceledException ? "The server didn't answer in time." : ex.Message),
                     System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
        finally
        {
            _checking = false;
            if (owner is { IsDisposed: false })
            {
                owner.UseWaitCursor = false;
            }
        }
    }

    private static int Digits(Version v) => v.Revision > 0 ? 4 : v.Build > 0 ? 3 : 2;

    /// <summary>The owner can carry on after a manual check started on it, so it isn't shown on a gone one.</summary>
    private static void Tell(System.Windows.Forms.Form owner, string text, System.Windows.Forms.MessageBoxIcon icon)
    {
        if (owner.IsDisposed)
        {
            Alert.Show(text, Edition.DisplayName, icon: icon);
            return;
        }
        Alert.Show(owner, text, Edition.DisplayName, icon: icon);
    }

    private static async Task<UpdateInfo> FetchAsync()
    {
        var url = UpdateFeed.FeedUrl(CurrentVersion, Edition.Name, Environment.OSVersion.Version);
        using var cts = new CancellationTokenSource(FeedTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await Http.SendAsync(request, cts.Token);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token);
        return UpdateFeed.Parse(Encoding.UTF8.GetString(bytes), url);
    }

    /// <summary>Why the running copy of the app can't take an update, or <see langword="null"/>.</summary>
    /// <param name="viaInstaller">The update arrives as the installer, which writes its own folder.</param>
    public static string? InstallBlocker(bool viaInstaller)
    {
        var exe = Environment.ProcessPath;
        var folder = exe is not null ? Path.GetDirectoryName(exe) : null;
        if (exe is null || folder is null || File.Exists(Path.Combine(folder, "AllelinPDF.dll")))
        {
            return $"This copy of the app is a development build, which can't update itself.";
        }
        if (viaInstaller)
        {
            return null;
        }
        // The check menu item is always enabled, so a copy that can't be written to is reported
        // here instead of around halfway through the restart.
        try
        {
            var probe = Path.Combine(folder, $".update-{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"The app can't replace itself in \"{folder}\" (no permission to change that folder). "
                 + $"Download the new version and replace {ExeName} yourself.";
        }
    }

    /// <summary>Downloads the update. Nothing in the running app is touched yet.</summary>
    public static async Task<DownloadedUpdate> DownloadAsync(
        UpdateInfo update, IProgress<(long Received, long? Total)> progress, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(UpdateFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var package = update.Download;
        var zip = Path.Combine(folder, update.UsesInstaller ? $"AllelinPDF-{update.VersionText}-Setup.msi" : "update.zip");

        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stall.CancelAfter(StallTimeout);
        using (var response = await Http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, stall.Token))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            if (total > MaxDownload)
            {
                throw new IOException("The download is unexpectedly large.");
            }
            using var source = await response.Content.ReadAsStreamAsync(stall.Token);
            using var target = File.Create(zip);
            var buffer = new byte[80 * 1024];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, stall.Token)) > 0)
            {
                stall.CancelAfter(StallTimeout);
                received += read;
                if (received > MaxDownload)
                {
                    throw new IOException("The download is unexpectedly large.");
                }
                await target.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                progress.Report((received, total));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return await Task.Run(() =>
        {
            // Signed first, so a bad download can't reach the installer or be unpacked. The check
            // reads the file back rather than trusting the bytes that were on the wire.
            using (var check = File.OpenRead(zip))
            {
                UpdateFeed.Verify(check, package,
                    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiwd1nZe4L0xI0RDABID894bPCg8ZFgAKQMqadrHOWIspBhJxQV8WxFmvIw6Ne/PE0sU6n9q+ors8ORIVVRvE5g==");
            }

            if (update.UsesInstaller)
            {
                return new DownloadedUpdate(zip, IsInstaller: true);
            }

            var expanded = Path.Combine(folder, "new");
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, expanded);
            var exe = Path.Combine(expanded, ExeName);
            if (!File.Exists(exe))
            {
                throw new InvalidDataException($"The update doesn't contain {ExeName}.");
            }
            return new DownloadedUpdate(exe, IsInstaller: false);
        }, cancellationToken);
    }

    /// <summary>
    /// Saves unsaved work, hands the update to a helper process and closes the app.
    /// <para>
    /// A running program can't replace its own executable, so the helper waits for this process
    /// to exit, swaps the file and starts the new version.
    /// </para>
    /// </summary>
    /// <returns><see langword="false"/> if the user cancelled closing.</returns>
    public bool InstallAndRestart(DownloadedUpdate download)
    {
        var documents = _context.OpenDocuments;
        if (!_context.CloseAllForUpdate())
        {
            return false;
        }
        try
        {
            if (download.IsInstaller)
            {
                UpdateHelper.LaunchInstaller(download.Path, Environment.ProcessPath, documents);
            }
            else
            {
                UpdateHelper.Launch(download.Path, Environment.ProcessPath!, documents);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            Alert.Show("Couldn't start installing the update.\n\n" + ex.Message,
                       Edition.DisplayName, icon: System.Windows.Forms.MessageBoxIcon.Warning);
            _context.FinishUpdate(false, documents);
            return false;
        }
        _context.FinishUpdate(true, documents);
        return true;
    }
}
