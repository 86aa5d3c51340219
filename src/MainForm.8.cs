using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm
{

    /// <summary>The one stamp selected, else null.</summary>
    private JsonObject? SelectedStamp()
    {
        if (_selection.Count == 1 && SelectedMarkups() is { Count: 1 } markups && markups[0] is { } markup)
            return Stamps.Template(markup);
        return null;
    }

    /// <summary>The inspector's title box committed: rename the one stamp selected; a title
    /// that is refused puts the stamp's current title back in the box.</summary>
    private void CommitStampTitle()
    {
        if (_syncingInspector || !Allowed(Command.EditProperties) || SelectedStamp() is not { } stamp)
            return;
        if (Stamps.TitleEdit(_stampTitleBox.Text) is not { } title)
            _stampTitleBox.Text = Stamps.TitleOf(stamp);
        else
            EditStamp(Stamps.TitlePatch(title));
    }

    private void CommitStampSubtitle()
    {
        if (_syncingInspector || !Allowed(Command.EditProperties))
            return;
        EditStamp(Stamps.SubtitlePatch(_stampSubtitleBox.Text));
    }

    /// <summary>Applies a patch to the one selected stamp. Skips the edit when nothing is
    /// selected as a stamp or the stamp already says what the patch says.</summary>
    private void EditStamp(JsonObject patch)
    {
        if (_syncingInspector || !Allowed(Command.EditProperties) || _selection.Count != 1)
            return;
        if (SelectedStamp() is not { } stamp || Stamps.Unchanged(stamp, patch))
            return;
        EditMarkupsAsync(_selection, m => Stamps.Edit(m, patch));
    }

    /// <summary>One idempotent install of the standards: the edition check, the change
    /// handler, the firm-file check on activation, and the cleanup on close.</summary>
    private void InstallStandards()
    {
        if (_standardsInstalled)
            return;
        _standardsInstalled = true;
        Standards.IsPro = () => Edition.IsPro;
        Standards.Changed += OnStandardsChanged;
        Activated += (_, _) => StandardsFirmCheck();
        FormClosed += (_, _) =>
        {
            Standards.Changed -= OnStandardsChanged;
            _standardsTips.Dispose();
        };
    }

    private void OnStandardsChanged()
    {
        if (IsDisposed)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(OnStandardsChanged);
            return;
        }
        PushStandards();
        OnProfileSettingsChanged();
        UpdateInspector();
        _optionsPanel.SetLocked(StandardsLockedGroups(), Standards.LockTip);
        ToolPalette.Mirror(this);
        if (_selection.Count == 0 && _ready)
            ShowStyle(ToolStyleView(_tool));
    }

    /// <summary>Sends the standards' page script into the page and, when it is open and
    /// ready, into the comparison's second pane.</summary>
    private void PushStandards()
    {
        if (_ready)
            ExecAsync(Standards.PageScript());
        if (_split.IsOpen && _split.SecondReady && SecondCore is { } second)
            ExecOn(second, Standards.PageScript());
    }

    /// <summary>The firm-file check, run on activation: at most every two seconds, and off the
    /// UI thread, it asks whether the firm profile changed since it was last applied, and if so
    /// runs the launch check again. A check that takes longer than two seconds backs off for
    /// five minutes.
    /// </summary>
    private static async void StandardsFirmCheck()
    {
        if (_firmChecking || !Edition.IsPro || DateTime.UtcNow < _firmCheckedAt.AddSeconds(2))
            return;
        _firmCheckedAt = DateTime.UtcNow;
        var service = ProfileService.Default;
        if (service.Store.FirmProfilePath is not { Length: > 0 } configured)
            return;
        var path = ProfileService.ExpandPath(configured);
        var applied = service.Store.FirmProfileApplied;
        _firmChecking = true;
        try
        {
            bool changed;
            try
            {
                changed = await Task.Run(() => File.Exists(path)
                    && (File.GetLastWriteTimeUtc(path) - DateTime.UnixEpoch).TotalSeconds
                        > applied + 0.0005)
                    .WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException)
            {
                _firmCheckedAt = DateTime.UtcNow.AddMinutes(5);
                return;
            }
            if (!changed)
                return;
            _ = service.LaunchCheck("auto").Outcome;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
        }
        finally
        {
            _firmChecking = false;
        }
    }

    /// <summary>The kinds the document's standards are asked about: the selection's distinct
    /// kinds, or the current tool when nothing is selected; the "multiple" placeholder
    /// counts as none.</summary>
    private List<string> StandardsTypes()
    {
        List<string> types = SelectedTypes().Select(t => t.Type).Where(t => t != "multiple").Distinct().ToList();
        if (_selection.Count == 0)
            types = [_tool];
        return types;
    }

    /// <summary>Clamps a set of style changes to the standards for the selected kinds;
    /// unchanged without standards.</summary>
    private JsonObject StandardsFilter(JsonObject partial) =>
        Standards.Current is null ? partial : Standards.Filter(partial, StandardsTypes());

    /// <summary>The option groups the standards lock for the selected kinds; empty without
    /// standards.</summary>
    internal IReadOnlySet<OptionGroup> StandardsLockedGroups()
    {
        var groups = new HashSet<OptionGroup>();
        if (Standards.Current is null)
            return groups;
        foreach (var key in Standards.LockedOptions(StandardsTypes()))
            if (Enum.TryParse(key, true, out OptionGroup group))
                groups.Add(group);
        return groups;
    }

    /// <summary>The inspector's locks: a property the standards lock is disabled and gets the
    /// lock tooltip; the subject box gets the allowed subjects as its tip and suggestions, and
    /// its suggestions are rebuilt only when that list changes.</summary>
    private void ApplyStandardsInspectorLocks(bool editable)
    {
        var locked = editable ? Standards.LockedKeys(StandardsTypes()) : new SortedSet<string>();
        if (editable && Standards.IsLocked(StandardItem.HotColours))
        {
            locked.Add("stroke");
            locked.Add("fill");
        }
        foreach (var (control, keys) in new (Control Control, string[] Keys)[]
        {
            (_colourButton, ["stroke", "color"]), (_fillColourButton, ["fill"]),
            (_noFillBox, ["fill"]), (_hatchBox, ["hatch"]), (_hatchScaleBox, ["hatchScale"]),
            (_hatchAngleUpDown, ["hatchAngle"]), (_hatchColourButton, ["hatchColor"]),
            (_hatchWidthUpDown, ["hatchWidth"]), (_widthUpDown, ["width"]),
            (_borderBox, ["border"]), (_opacityUpDown, ["opacity"]),
            (_fontSizeUpDown, ["fontSize"]), (_alignBox, ["align"]), (_valignBox, ["valign"]),
            (_marginUpDown, ["margin"]),
        })
        {
            var isLocked = keys.Any(locked.Contains);
            if (isLocked)
                control.Enabled = false;
            _standardsTips.SetToolTip(control, isLocked ? Standards.LockTip : "");
        }
        var values = Standards.SubjectValues;
        _standardsTips.SetToolTip(_subjectBox,
            values.Count == 0 ? "" : StandardsText.SubjectsTip(values, !Standards.SubjectAllowed("\u0001"), Standards.SourceName));
        var shown = string.Join("\n", values);
        if (shown != _standardsSubjectsShown)
        {
            _standardsSubjectsShown = shown;
            if (values.Count > 0)
            {
                var collection = new AutoCompleteStringCollection();
                collection.AddRange(values.ToArray());
                _subjectBox.AutoCompleteCustomSource = collection;
                _subjectBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
                _subjectBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            }
            else
                _subjectBox.AutoCompleteMode = AutoCompleteMode.None;
        }
        _optionsPanel.SetLocked(StandardsLockedGroups(), Standards.LockTip);
    }

    /// <summary>Whether the standards allow a subject; if not, a beep and the subject box
    /// goes back to the first selected markup's subject.</summary>
    private bool StandardsSubjectAllowed(string text)
    {
        if (Standards.SubjectAllowed(text))
            return true;
        System.Media.SystemSounds.Beep.Play();
        _subjectBox.Text = SelectedMarkups() is [var m, ..] ? Markup.Subject(m) : "";
        return false;
    }

    /// <summary>With the firm's stamps locked, says so and returns true.</summary>
    private bool StandardsStampsLocked()
    {
        if (!Standards.IsLocked(StandardItem.Stamps))
            return false;
        Alert.Show(this, StandardsText.StampsLockedInfo(Standards.SourceName), "The firm's stamps are locked",
            MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        return true;
    }

    /// <summary>Applies a standard to the open document: its column configuration and the
    /// scale of the pages still on the default scale, as the standard's plan says. Returns the
    /// plan's message, or null.</summary>
    internal string? ApplyStandardsToDocument(JsonObject standard, IEnumerable<JsonObject> profileColumns)
    {
        if (!_ready || _docId == null)
            return null;
        var defaultPages = Enumerable.Range(0, _model.PageCount).Where(_model.UsesDefaultScale).ToList();
        var plan = StandardRules.DocumentPlan(standard, DocumentProfileColumns(), profileColumns, defaultPages);
        if (plan.Columns is { } columns && HasPageFunction("setColumns"))
            Call("setColumns", new JsonArray(columns.Select(c => (JsonNode?)c).ToArray()));
        if (plan.Scale is { } scale && HasPageFunction("setScale"))
            foreach (var page in plan.Pages)
                Call("setScale", page, scale);
        return plan.Message;
    }

    /// <summary>The distinct non-empty subjects of the document's markups, in document
    /// order.</summary>
    internal IReadOnlyList<string> StandardsDocumentSubjects() =>
        _model.Markups.Select(Markup.Subject).Where(s => s.Length > 0).Distinct().ToList();

}
