/*
 * Links the open document to a sync server by running scripts on the embedded page. Joining a
 * server stores a member key per server. Connecting a document lists the server's projects, makes
 * sure the file is in the chosen project and saves a link for the file. Updating pulls the
 * project's sheets and slips them into the open document. Every remote step goes through
 * PageAsync, and methods recheck disposal, path and link identity after each await because the
 * document can change meanwhile. _syncLink, _syncStatus and _syncSession are shared; reset, page
 * loss and disconnect all clear them, but only disconnect drops unwritten persist data and deletes
 * the saved link.
 */
namespace Allelin;

using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

internal sealed partial class MainForm
{
    private async Task UpdateSheetsFromProjectAsync()
    {
        // The link is captured so that, after the download, a reconnect to a different link can be
        // detected by reference and the result discarded.
        var link = _syncLink;
        // Returns silently when the command isn't allowed, the page isn't ready, no link exists or
        // a batch is running.
        if (!Allowed(Command.SyncUpdate) || !_ready || link == null || _batch != null)
        {
            return;
        }
        var token = SyncTokens.Get(link.Server);
        if (token == null)
        {
            SyncError(
                "Couldn't download the project's sheet",
                "This computer has no member key for " + link.Server +
                    ". Join the server again (Sync ▸ Join Server…)."
            );
            return;
        }

        // Fetch then confirm — the dialog waits on the user — then slip. Nothing
        // is overwritten unannounced, and the view stays on this document.
        var path = _path;
        // The path is captured beforehand; if the user switches documents during the download, the
        // pulled sheets must not land in the other document.
        var pull = PageAsync(
            "return JSON.parse(await window.allelin.sync.pullVersion(server, token, project, path));",
            SyncScripts.LinkArgs(link, token)
        );
        // PageAsync can finish synchronously, for instance when the page isn't ready. The busy
        // dialog is shown only for a real wait.
        if (!pull.IsCompleted)
        {
            BusyDialog.Run(this, "Downloading the project's sheet…", pull);
        }
        var pulled = await pull;
        if (IsDisposed || _path != path || !ReferenceEquals(_syncLink, link))
        {
            return;
        }
        if (!pulled.Ok)
        {
            SyncError("Couldn't download the project's sheet", pulled.Error);
            return;
        }
        // The plan is built from the parsed sheets, the link, the current page's index and label,
        // and the sheet count. Null means no sheet number matched, which is reported as
        // information rather than as an error.
        var plan = SyncText.PullPlan(
            SheetMatch.Parse(pulled.Value),
            link,
            _pageIndex,
            SheetLabelOrEmpty(_pageIndex),
            SheetCount
        );
        if (plan == null)
        {
            _ = Alert.Show(
                this,
                "Nothing to update\n\nThe project's PDF has no sheets matching this document's sheet numbers.",
                Edition.DisplayName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
            return;
        }
        if (
            Alert.Show(
                this,
                plan.Title + "\n\n" + plan.Body,
                Edition.DisplayName,
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question
            ) != DialogResult.OK
        )
        {
            return;
        }
        // While this flag is set, SyncText.OfferUpload is told the edit came from sync, so the
        // slip just pulled is not offered back for upload.
        _slipFromSync = true;
        var slipped = await PageAsync(
            "return await window.allelin.slipSheet(mapping);",
            new System.Text.Json.Nodes.JsonObject { ["mapping"] = plan.Mapping }
        );
        _slipFromSync = false;
        if (IsDisposed)
        {
            return;
        }
        if (!slipped.Ok)
        {
            SyncError("Couldn't download the project's sheet", slipped.Error);
            return;
        }
        // The file is the new issue now — save it.
        await SaveAsync();
    }

    /// <summary>
    /// After an edit, offer to put it in front of the project;
    /// <see cref="SyncText.OfferUpload"/> gates the occasion.
    /// </summary>
    private void OfferSyncUpload()
    {
        // SyncText.OfferUpload decides from three facts: whether a link exists, whether a batch is
        // running and whether the edit came from a sync slip.
        if (!SyncText.OfferUpload(_syncLink != null, _batch != null, _slipFromSync) || !Allowed(Command.SyncUpdate))
        {
            return;
        }
        var link = _syncLink!;
        // BeginInvoke defers the prompt until the current message finishes. The link may change or
        // the form may close in between, hence the recheck by reference.
        BeginInvoke(async () =>
        {
            if (IsDisposed || !ReferenceEquals(_syncLink, link))
            {
                return;
            }
            var token = SyncTokens.Get(link.Server);
            if (token == null)
            {
                // With no stored key, the offer is dropped silently instead of raising an error as
                // the pull does.
                return;
            }
            if (
                !AskSync(
                    SyncText.UploadTitle(link),
                    "Everyone in the project will be offered the new issue; their markups stay in place.",
                    "Upload",
                    "Not Now"
                )
            )
            {
                return;
            }
            var done = await PageAsync(
                "return await window.allelin.sync.upload(server, token, project, path);",
                SyncScripts.LinkArgs(link, token)
            );
            if (!done.Ok)
            {
                SyncError("Upload failed", done.Error);
            }
        });
    }

    private void UpdateSyncStatus()
    {
        // Sync status and the band text from McpApp share one label. The label is hidden when both
        // are empty.
        var text = McpHost.Join(SyncText.Status(_syncLink, _syncStatus), McpApp.BandText);
        _syncStatusLabel.Visible = text.Length > 0;
        _syncStatusLabel.Text = text;
        // When band text is shown, its tooltip wins over the sync tooltip.
        _syncStatusLabel.ToolTipText = McpApp.BandText != null
            ? McpApp.BandTooltip ?? ""
            : _syncLink is { } link ? SyncText.Tooltip(link, _syncStatus) : "";
        TidyBandDots();
        BandLayout(); // what remains may be shorter than what went
    }

    private void SyncAutoConnect()
    {
        // Auto-connect needs a saved path, no current link, a link saved for that file and a
        // stored key for its server; otherwise it does nothing.
        if (!Allowed(Command.SyncConnect) || _path == null || _syncLink != null)
        {
            return;
        }
        if (SyncLink.Load(_path) is not { } link || SyncTokens.Get(link.Server) is not { } token)
        {
            return;
        }
        _syncLink = link;
        SyncConnect(link, token);
    }

    private void SyncConnect(SyncLink link, string token)
    {
        _syncStatus = null;
        // The page receives the link, key, client id, any queue saved for this file and link, and
        // the cached project tools for this server and project.
        ExecAsync(SyncScripts.Connect(link, token, AppSettings.SyncClientId, _path != null ? SyncQueueFiles.Load(_path, link) : null, AppSettings.ProjectToolsCache(ProjectTools.CacheKey(link.Server, link.Project))));
        UpdateStatusBar();
        UpdateCommands();
    }

    private void SyncReset()
    {
        // Unlike SyncDisconnect, this flushes pending writes and keeps the link saved for the
        // file, so the document can reconnect later.
        FlushSyncPersist();
        if (_syncLink != null && _ready)
        {
            // The guard makes the script harmless when the page has no sync module. The trailing 0
            // gives the script a plain result.
            ExecAsync("if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0");
        }
        _syncSession.End();
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
    }

    /// <summary>
    /// The page behind the document is gone. Whatever it was doing fails now
    /// rather than times out, and what it had not written is written.
    /// </summary>
    private void OnPageLost()
    {
        FlushSyncPersist();
        // Pending PageAsync callers complete at once with this message instead of waiting out
        // their timers.
        _pageCalls.FailAll("The drawing view stopped.");
        _syncSession.End();
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
    }

    /// <summary>
    /// Let this document go: drop what was waiting to be written, tell the page
    /// to disconnect, and forget the link in its file and in memory.
    /// </summary>
    private void SyncDisconnect()
    {
        if (_syncLink == null)
        {
            return;
        }
        // Pending writes are dropped, not flushed, because the link is being abandoned.
        DropSyncPersist();
        if (_ready)
        {
            ExecAsync("if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0");
        }
        _syncSession.End();
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
        if (_path != null)
        {
            try
            {
                // A failed delete is ignored; the in-memory link is already gone. The link file
                // may then reconnect on the next auto-connect.
                SyncLink.Delete(_path);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
        }
        UpdateStatusBar();
        UpdateCommands();
    }

    private void ForgetSyncServers()
    {
        // Iterates a copy, since ForgetSyncServer may alter the list during the loop. A key that
        // can't be removed still lets the server be forgotten.
        foreach (var server in AppSettings.SyncServerList.ToList())
        {
            try
            {
                SyncTokens.Remove(server);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
            AppSettings.ForgetSyncServer(server);
        }
        UpdateCommands();
    }

    /// <summary>
    /// Asks where and with what code, redeems, and keeps the member key
    /// (<see cref="SyncTokens"/>) — never the invite code. Returns the server.
    /// </summary>
    private async Task<string?> JoinServerAsync()
    {
        if (!Allowed(Command.SyncJoin) || !_ready)
        {
            return null;
        }
        // The dialog is prefilled with the first remembered server and the author name.
        var answer = JoinServerDialog.Ask(
            this,
            AppSettings.SyncServerList.FirstOrDefault() ?? "",
            AppSettings.Author
        );
        if (answer is not { } got)
        {
            return null;
        }
        var server = SyncServers.Normalize(got.Server);
        // A blank server after normalizing, or a blank code, only beeps; nothing is sent.
        if (server.Length == 0 || got.Code.Trim().Length == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return null;
        }
        var existing = SyncTokens.Get(server); // a new code on an existing member keeps the key
        var result = await PageAsync(
            "return await window.allelin.sync.redeem(server, code, name, email, existing);",
            SyncScripts.RedeemArgs(server, got.Code.Trim(), got.Name.Trim(), got.Email.Trim(), existing)
        );
        if (IsDisposed)
        {
            return null;
        }
        if (!result.Ok)
        {
            SyncError("Couldn't join", result.Error);
            return null;
        }
        // A reply without a token is accepted only when a key already exists for the server; that
        // key stays in use.
        var (token, memberName) = SyncMessages.Redeemed(result.Value);
        if (token != null)
        {
            try
            {
                SyncTokens.Set(server, token);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                SyncError("Couldn't join", "The server's member key couldn't be stored on this computer: " + ex.Message);
                return null;
            }
        }
        else if (existing == null)
        {
            SyncError("Couldn't join", "The server returned no token.");
            return null;
        }
        AppSettings.RememberSyncServer(server);
        Telemetry.Capture(
            "sync_server_joined",
            new Dictionary<string, object> { ["used_invite_code"] = true }
        );
        UpdateCommands();
        _ = Alert.Show(
            this,
            SyncText.JoinedTitle(memberName) + "\n\n" + SyncText.JoinedBody(memberName, server),
            Edition.DisplayName,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information
        );
        return server;
    }

    private async Task ConnectDocumentAsync()
    {
        if (!Allowed(Command.SyncConnect) || !_ready || _path is not { } path)
        {
            return;
        }
        // Only the first remembered server is tried. If it or its key is missing, the user is
        // asked to join, and a cancel ends the connect.
        var server = AppSettings.SyncServerList.FirstOrDefault();
        var token = server != null ? SyncTokens.Get(server) : null;
        if (server == null || token == null)
        {
            server = await JoinServerAsync();
            token = server != null ? SyncTokens.Get(server) : null;
            if (server == null || token == null || IsDisposed)
            {
                return;
            }
        }
        // A non-OK HTTP status throws inside the page script, which reaches here as a failed
        // result carrying the status code.
        var fetched = await PageAsync(@"const r = await fetch(server + '/api/v1/projects', { headers: { Authorization: 'Bearer ' + token } }); if (!r.ok) throw new Error('projects failed: ' + r.status); return await r.json();", SyncScripts.ProjectsArgs(server, token));
        if (IsDisposed || _path != path)
        {
            return;
        }
        if (!fetched.Ok)
        {
            SyncError("Couldn't list projects", fetched.Error);
            return;
        }
        var projects = SyncMessages.Projects(fetched.Value);
        if (projects.Count == 0)
        {
            SyncError("No projects", SyncText.NoProjects(server));
            return;
        }
        var fileName = Path.GetFileName(path);
        // A null answer means the dialog was cancelled.
        if (ConnectDocumentDialog.Ask(this, fileName, projects, fileName) is not (var picked, var docPath))
        {
            return;
        }
        // A blank or whitespace document path falls back to the file's own name.
        var link = new SyncLink
        {
            Server = server,
            Project = picked.Id,
            ProjectName = picked.Name,
            Path = docPath.Trim().Length > 0 ? docPath.Trim() : fileName,
        };
        // Join the project's set if the file isn't in it yet.
        var ensured = await PageAsync("const docs = await window.allelin.sync.documents(server, token, project); if (!docs.some(function (d) { return String(d.path).toLowerCase() === path.toLowerCase(); })) { await window.allelin.sync.upload(server, token, project, path); return 'uploaded'; } return 'exists';", SyncScripts.EnsureDocumentArgs(server, token, link.Project, link.Path));
        if (IsDisposed || _path != path)
        {
            return;
        }
        if (!ensured.Ok)
        {
            SyncError("Couldn't connect", ensured.Error);
            return;
        }
        // The link is set only after the document is confirmed in the project. If saving the link
        // fails, it still works for this session but won't auto-connect when the file is reopened.
        _syncLink = link;
        try
        {
            link.Save(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
        SyncConnect(link, token);
        // Telemetry records whether the ensure step returned the string 'uploaded'.
        Telemetry.Capture(
            "document_sync_connected",
            new Dictionary<string, object>
            {
                ["document_uploaded"] =
                    ensured.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    && ensured.Value.GetString() == "uploaded"
            }
        );
    }

    private bool AskSync(string heading, string text, string yes, string no)
    {
        // Only the yes button returns true; the other button or closing the dialog counts as no.
        var yesButton = new TaskDialogButton(yes);
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = heading,
            Text = text,
            Icon = TaskDialogIcon.Information,
            Buttons = { yesButton, new TaskDialogButton(no) },
            DefaultButton = yesButton,
        };
        return Alert.ShowDialog(this, page) == yesButton;
    }

    /// <summary>Reports and shows a sync failure; the message box is skipped once the form is disposed.</summary>
    private void SyncError(string title, string message)
    {
        // An empty project list is still shown to the user but is not reported as a failure.
        if (title != "No projects")
        {
            ReportFailureMessage("sync", message);
        }
        if (IsDisposed)
        {
            return;
        }
        _ = Alert.Show(
            this,
            title + "\n\n" + message,
            Edition.DisplayName,
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning
        );
    }

    /// <summary>Runs a script body on the page and waits for its answer, up to the timeout.</summary>
    private async Task<PageCallResult> PageAsync(
        string body,
        System.Text.Json.Nodes.JsonObject args,
        TimeSpan? timeout = null
    )
    {
        if (!_ready)
        {
            return PageCallResult.Failed("The drawing view isn't ready yet.");
        }
        // Begin hands out an id and a task. The page completes that task by posting its answer,
        // tagged with the id, through window.chrome.webview.postMessage.
        var (id, answer) = _pageCalls.Begin();
        // A single timer covers both waits, so the timeout bounds the whole call. For example, if
        // the script takes two seconds to start, the answer has only the rest of the time.
        var timer = Task.Delay(timeout ?? PageCallTimeout);
        var exec = ExecAsync(SyncScripts.Async(id, body, args, "window.chrome.webview.postMessage"));
        // When the script finishes before the timer and yields null, the page couldn't run it, so
        // the call fails at once.
        if (await Task.WhenAny(exec, timer) == exec && await exec == null)
        {
            _pageCalls.Fail(id, "The drawing view isn't available.");
        }
        // When the timer wins, failing the id completes the answer task; the await below then
        // returns that failure instead of hanging.
        if (await Task.WhenAny(answer, timer) != answer)
        {
            _pageCalls.Fail(id, "The drawing view didn't answer.");
        }
        return await answer;
    }
}
