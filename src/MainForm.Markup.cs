/*
 * Adds the revision commands to the menus and wires them to revision functions that the loaded
 * drawing page exposes. Each action first asks HasPageFunction for the page function it needs, and
 * does nothing, or disables its item, when the page lacks it. Scripts come from the Revisions
 * helper, run through ExecAsync, and their results are decoded with Js.DecodeString.
 * ShowRevisionSchedule hands the load and edit calls to RevisionScheduleForm as delegates, so the
 * form drives them while it is open.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;
using Timer = System.Windows.Forms.Timer;

namespace Allelin;

/// <summary>
/// The adaptive shell around the measuring engine.
/// </summary>
internal sealed partial class MainForm : Form

{
    private void AddRevisionItems(ToolStripMenuItem markups)
    {
        _revisionCloudMenuItem = Gate(Doc(Feature(Item("Re&vision Cloud", Keys.None,
            (_, _) => SelectTool("revcloud")), "revisions")), Command.Revisions);
        _revisionScheduleMenuItem = Gate(Doc(Feature(Item("Revision Sche&dule…", Keys.None,
            (_, _) => ShowRevisionSchedule()), "revisions")), Command.Revisions);
        _insertRevisionMenuItem = Gate(Doc(Feature(Item("Insert Revision S&chedule", Keys.None,
            (_, _) => InsertRevisionSchedule()), "insertRevisionSchedule")), Command.Revisions);
        // The revision block goes right after the cut-out item, framed by separators. If the
        // cut-out item sits at index 5, the block fills indexes 6 to 10. If it isn't in the list,
        // IndexOf gives -1 and the block goes to the top.
        var at = markups.DropDownItems.IndexOf(_cutOutMenuItem!) + 1;
        markups.DropDownItems.Insert(at, new ToolStripSeparator());
        markups.DropDownItems.Insert(at + 1, _revisionCloudMenuItem);
        markups.DropDownItems.Insert(at + 2, _revisionScheduleMenuItem);
        markups.DropDownItems.Insert(at + 3, _insertRevisionMenuItem);
        markups.DropDownItems.Insert(at + 4, new ToolStripSeparator());
    }

    private void AddRevisionToolItem(ToolStripMenuItem tools)
    {
        var tool = Tools.Find("revcloud");
        var item = Doc(Item(tool.MenuText, Keys.None, (_, _) => SelectTool(tool.Name)));
        // This only displays the tool's key text next to the item; the item itself is created with
        // Keys.None.
        item.ShortcutKeyDisplayString = tool.Key;
        // The item is kept under the tool's name so UpdateRevisionCommands can find it and disable
        // it.
        _toolMenuItems[tool.Name] = item;
        tools.DropDownItems.Add(item);
    }

    private void UpdateRevisionCommands()
    {
        // Present always, explained when the loaded document can't back it.
        if (!_toolMenuItems.TryGetValue("revcloud", out var revcloud) || HasPageFunction("revisions")) return;
        revcloud.Enabled = false;
        revcloud.ToolTipText = "Needs the drawing view's revisions(), which this version doesn't have yet.";
    }

    /// <summary>The revision sequence, or empty when the loaded document can't say.</summary>
    private async Task<RevisionSchedule> LoadRevisionsAsync() => HasPageFunction("revisions")
        ? RevisionSchedule.Parse(Js.DecodeString(await ExecAsync(Revisions.ScheduleScript)))
        : RevisionSchedule.Empty;

    /// <summary>Runs a revision() call, returning its result as text (empty on failure).</summary>
    private async Task<string> RunRevisionAsync(string fn, params object?[] args) =>
        Js.DecodeString(await ExecAsync(Revisions.Run(fn, args))) ?? "";

    /// <summary>Sets the revision-number properties on the selected objects.</summary>
    private void SetTagRevision(JsonObject patch)
    {
        if (_selection.Count == 0 || !Allowed(Command.EditProperties) || !HasPageFunction("setTagRevision")) return;
        // The script is started without awaiting it, and its result is discarded.
        _ = ExecAsync(Revisions.TagScript(_selection, patch));
    }

    /// <summary>Inserts a revision schedule for the sheet into the drawing tab.</summary>
    private void InsertRevisionSchedule()
    {
        if (_docId == null || !HasPageFunction("insertRevisionSchedule") || !RequirePro()) return;
        Call("insertRevisionSchedule", new JsonObject());
    }

    /// <summary>
    /// Adds a revision and tags the selected clouds with it.
    /// </summary>
    private async Task NewRevisionForSelectionAsync()
    {
        if (_selection.Count == 0 || !HasPageFunction("addRevision") || !HasPageFunction("setTagRevision")) return;
        var schedule = await LoadRevisionsAsync();
        // The form may have closed while the schedule was loading, so no dialog is shown on a
        // disposed owner.
        if (IsDisposed) return;
        var entry = RevisionEntryForm.Ask(this, "New Revision",
            "New revision clouds are tagged with this revision.", schedule.NextNumber, "Add");
        if (entry is null) return;
        var tagged = Js.DecodeString(await ExecAsync(Revisions.AddAndTagScript(_selection, entry))) ?? "";
        // An empty result means the revision wasn't added or nothing was tagged, which is
        // signalled only by a beep.
        if (tagged.Length == 0) SystemSounds.Beep.Play();
    }

    private void ShowRevisionSchedule()
    {
        if (_docId == null || !HasPageFunction("revisions") || !RequirePro()) return;
        // Renumbering counts as a success only when the script returns the text "true". The other
        // calls pass the decoded text back to the form unchanged.
        using var form = new RevisionScheduleForm(new RevisionActions(
            LoadRevisionsAsync,
            async entry => await RunRevisionAsync("addRevision", entry),
            async (from, to) => await RunRevisionAsync("renumberRevision", from, to) == "true",
            async (number, field, value) => await RunRevisionAsync("updateRevision", number, new JsonObject { [field] = value }),
            async number => await RunRevisionAsync("removeRevision", number),
            async number => await RunRevisionAsync("setCurrentRevision", number),
            InsertRevisionSchedule));
        // The dialog is modal, and the using declaration disposes it once it closes.
        form.ShowDialog(this);
    }
}
