/*
 * Builds, fills and commits the sidebar's sequence and count rows for the current selection.
 * BuildSequenceRows runs once to wire tooltips, accessible names, composite rows and change
 * handlers. ShowSequenceRows and ShowSequenceStyle then set which rows show and what they hold,
 * and keep snapshots in _seqShown, _countSizeShown and _countHasDrawing. The commit handlers
 * compare against those snapshots so that an unchanged value sends nothing. Edits reach the
 * document through ApplyStyle, EditMarkupsAsync or page scripts run with ExecAsync.
 * _syncingInspector keeps values set by the fill methods from coming back as edits. The set check
 * probes the page for two functions and keeps at most one check window open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

/// Sequence editing (p037/p100): the web sidebar's spacing / Numbered + prefix-suffix /
/// Renumber rows, selection-driven, and the counts rows (p044/p086): shape + size +
/// Numbers, over measure.js's totals. Also the drawing-set check (p084).
internal sealed partial class MainForm : Form
{
	/// <summary>
	/// Each text box commits on Enter and again on Leave. SuppressKeyPress stops the Enter key from
	/// reaching the box itself, so the commit is the only effect of pressing it.
	/// </summary>
	private void BuildSequenceRows()
	{
		ThemedToolTip tips = new();
		tips.SetToolTip(_valignBox, "Where the text sits in the box: top, middle or bottom");
		tips.SetToolTip(_marginUpDown, "Space between the box's edge and its text, in points");
		tips.SetToolTip(_spacingBox, "Space between lines, as a multiple of the font size");
		// Only the first spacing title goes in here. ShowSequenceStyle replaces the list with the
		// one from SpacingList whenever the titles differ.
		_spacingBox.Items.Add(Sequences.Spacings[0].Item1);
		_seqFormatBox.Items.AddRange(Sequences.Formats.Select(static f => (object)f.Title).ToArray());
		tips.SetToolTip(_numberedBox, "Number this box: it takes the next value of its sequence, and Renumber keeps the sequence in order");
		tips.SetToolTip(_seqNextBox, "The value the next box of this sequence gets (a number, or letters for A, B, C)");
		tips.SetToolTip(_seqStepBox, "How much each new box adds");
		tips.SetToolTip(_seqPaddingBox, "Digits, padded with zeros (2: 01, 02 …)");
		tips.SetToolTip(_renumberButton, "Number the selected boxes again from the sequence's start (all of the sequence when one box is selected)");
		// The accessible help text is read back from the tooltips, so these calls must come after
		// the SetToolTip calls above.
		A11y.Name(_numberedBox, "Numbered (sequence)", helpText: tips.GetToolTip(_numberedBox));
		A11y.Name(_seqNextBox, "Next", helpText: tips.GetToolTip(_seqNextBox));
		A11y.Name(_seqStepBox, "Step", helpText: tips.GetToolTip(_seqStepBox));
		A11y.Name(_seqPaddingBox, "Padding", helpText: tips.GetToolTip(_seqPaddingBox));
		A11y.Name(_renumberButton, "Renumber", helpText: tips.GetToolTip(_renumberButton));
		// Step and Padding share one row (p075).
		FlowLayoutPanel seqRow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
		seqRow.Controls.Add(new PillHost(_seqStepBox, 64));
		seqRow.Controls.Add(new Label { Text = "Padding", AutoSize = true, Tag = Chrome.MutedTag,
			Margin = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(4), LogicalToDeviceUnits(4), 0) });
		seqRow.Controls.Add(new PillHost(_seqPaddingBox, 64));
		// Kept as one control so that SequenceDetailRows can show or hide Step and Padding
		// together.
		_seqStepRow = seqRow;
		_countShapeBox.Items.AddRange(Counts.Shapes.Select(static s => (object)s.Title).ToArray());
		tips.SetToolTip(_countSizeBox, "The symbol's size in points (empty: from the line width)");
		tips.SetToolTip(_countSelectAllButton, "Select every point of this count");
		A11y.Name(_countSizeBox, "Size", helpText: tips.GetToolTip(_countSizeBox));
		A11y.Name(_countSelectAllButton, "Select All", helpText: tips.GetToolTip(_countSelectAllButton));
		// A count's displayed total: body * 1.1, bold.
		_countTotalLabel.Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.1f, FontStyle.Bold);
		_countTotalLabel.Margin = new Padding(0, 0, LogicalToDeviceUnits(8), 0); // the label gap
		_countTotalLabel.Anchor = AnchorStyles.Left;
		_countTotalLabel.TextAlign = ContentAlignment.MiddleLeft;
		// The button takes a zero margin — the label's margin carries the gap.
		PaneButton(_countSelectAllButton, Padding.Empty);
		_countSelectAllButton.Anchor = AnchorStyles.Left;
		// Both columns sized to their content.
		TableLayoutPanel row = new()
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			ColumnCount = 2,
			RowCount = 1,
			Margin = Padding.Empty,
			Padding = Padding.Empty,
		};
		row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		row.Controls.Add(_countTotalLabel, 0, 0);
		row.Controls.Add(_countSelectAllButton, 1, 0);
		// Kept so that ShowSequenceRows can show or hide the total label and the Select All button
		// as a single row.
		_countTotalRow = row;
		// changes
		_spacingBox.SelectedIndexChanged += (_, _) =>
		{
			// An index of -1 comes from a cleared list and is skipped. When SpacingPatch returns
			// null, nothing is applied.
			if (!_syncingInspector && _spacingBox.SelectedIndex >= 0 &&
				Sequences.SpacingPatch(_spacingBox.SelectedIndex) is { } patch)
			{
				ApplyStyle(patch);
			}
		};
		_numberedBox.Click += (_, _) => ToggleNumbered();
		_seqPrefixBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSequencePrefix(); } };
		_seqPrefixBox.Leave += (_, _) => CommitSequencePrefix();
		_seqSuffixBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSequenceSuffix(); } };
		_seqSuffixBox.Leave += (_, _) => CommitSequenceSuffix();
		_seqFormatBox.SelectedIndexChanged += (_, _) =>
		{
			// Picking the format that is already shown sends no edit.
			if (!_syncingInspector && _seqFormatBox.SelectedIndex >= 0 &&
				_seqFormatBox.SelectedIndex != _seqShown.FormatIndex)
			{
				EditSequence(Sequences.FormatPatch(_seqFormatBox.SelectedIndex));
			}
		};
		_seqNextBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSequenceNext(); } };
		_seqNextBox.Leave += (_, _) => CommitSequenceNext();
		_seqStepBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSequenceStep(); } };
		_seqStepBox.Leave += (_, _) => CommitSequenceStep();
		_seqPaddingBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSequencePadding(); } };
		_seqPaddingBox.Leave += (_, _) => CommitSequencePadding();
		// Renumber opens a menu of starting choices instead of acting at once.
		_renumberButton.Click += (_, _) => ShowRenumberMenu();
		_countShapeBox.SelectedIndexChanged += (_, _) =>
		{
			if (!_syncingInspector && _countShapeBox.SelectedIndex >= 0)
			{
				ApplyStyle(Counts.ShapePatch(_countShapeBox.SelectedIndex));
			}
		};
		_countSizeBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitCountSize(); } };
		_countSizeBox.Leave += (_, _) => CommitCountSize();
		_countNumbersBox.CheckedChanged += (_, _) =>
		{
			if (!_syncingInspector)
			{
				ApplyStyle(Counts.NumbersPatch(_countNumbersBox.Checked));
			}
		};
		_countSelectAllButton.Click += (_, _) => SelectEveryPointOfCount();
		// The label owns its font — released with the form.
		FormClosed += (_, _) => _countTotalLabel.Font.Dispose();
	}

	// ── rows ─────────────────────────────────────────────────────────────────

	private IEnumerable<Control> SequenceDetailRows() =>
		new Control[] { _seqPrefixBox, _seqSuffixBox, _seqFormatBox, _seqNextBox, _seqStepRow, _renumberButton };

	/// <summary>
	/// A full view of the selection is needed before any sequence or count rows can be decided.
	/// When `selected` has fewer objects than _selection has ids, collected is null, and TextRows
	/// and Rows are skipped, so those rows hide. For example, three ids with two objects gives
	/// null. With nothing selected, collected is an empty list, so the tool-default rows come from
	/// _tool alone.
	/// </summary>
	private void ShowSequenceRows(IReadOnlyList<JsonObject> selected, bool any, bool toolDefaults,
		bool textBox, bool editable, bool locked)
	{
		IReadOnlyList<JsonObject>? collected = any
			? (selected.Count == _selection.Count ? selected : null)
			: Array.Empty<JsonObject>();
		bool inspector = any || toolDefaults;
		TextRowSet text = collected is not null && inspector
			? Sequences.TextRows(collected, _tool)
			: new TextRowSet(false, false, false);
		// Spacing also shows for any text box, even when TextRows does not ask for it.
		ShowRow(_spacingBox, inspector && (textBox || text.Spacing));
		ShowRow(_numberedBox, text.Numbered);
		foreach (Control row in SequenceDetailRows())
		{
			ShowRow(row, text.Details);
		}
		var (single, query) = collected is not null && inspector
			? Counts.Rows(collected, _tool)
			: (Single: false, Query: false);
		foreach (Control row in new Control[] { _countShapeBox, _countSizeBox, _countNumbersBox })
		{
			ShowRow(row, single);
		}
		ShowRow(_countTotalRow, query);
		// collected is non-null whenever query is true, because the fallback tuple has Query
		// false. Select All needs exactly one count.
		_countSelectAllButton.Visible = query && collected!.Count == 1;
		IReadOnlyList<JsonObject> stamped = collected ?? Array.Empty<JsonObject>();
		// When the Numbered row is hidden, the view is built from an empty list rather than from
		// the selection.
		SequenceView view = SequenceView.From(text.Numbered ? stamped : Array.Empty<JsonObject>());
		_seqShown = view;
		_numberedBox.CheckState = view.Check switch
		{
			SequenceCheck.On => CheckState.Checked,
			SequenceCheck.Mixed => CheckState.Indeterminate,
			_ => CheckState.Unchecked,
		};
		_seqPrefixBox.Text = view.Prefix;
		_seqSuffixBox.Text = view.Suffix;
		_seqFormatBox.SelectedIndex = view.FormatIndex;
		_seqStepBox.Text = view.HasSequence ? view.Step.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
		_seqPaddingBox.Text = view.HasSequence ? view.Padding.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
		// Rewriting the box would discard the user's typing and reset Modified, which
		// CommitSequenceNext depends on.
		if (!_seqNextBox.ContainsFocus) // not while the user types in it
		{
			// HasSequence is taken to mean that Key is set and the model is loaded.
			_seqNextBox.Text = view.HasSequence && _model!.Sequences.TryGetValue(view.Key!, out SequenceEntry e)
				? Sequences.NextText(e)
				: "";
		}
		// The totals (p044): the selected counts' sum, its provenance in the tooltip.
		IReadOnlyList<JsonObject> count = query ? collected! : Array.Empty<JsonObject>();
		// ShowSequenceStyle reads this flag to decide whether the last shape is offered.
		_countHasDrawing = count.Any(static m => m["symbol"] is JsonObject);
		_countTotalLabel.Text = Counts.ValueText(Counts.TotalOf(count));
		_countTip.SetToolTip(_countTotalLabel, count.Count > 0 ? Counts.TotalTip(count) : "");
		// Locked or read-only hosts grey out every editing control. Select All depends only on the
		// page function, since it changes the selection and not the document.
		bool liveHost = editable && !locked;
		foreach (Control box in new Control[] { _spacingBox, _seqPrefixBox, _seqSuffixBox, _seqFormatBox,
			_seqNextBox, _seqStepBox, _seqPaddingBox, _renumberButton, _countShapeBox, _countSizeBox, _countNumbersBox })
		{
			box.Enabled = liveHost;
		}
		_numberedBox.Enabled = liveHost;
		_renumberButton.Enabled = liveHost && HasPageFunction("renumber");
		_countSelectAllButton.Enabled = HasPageFunction("count.selectAll");
	}

	// One StyleView, two surfaces (p036).
	private void ShowSequenceStyle(StyleView style)
	{
		// The list is rebuilt only when its titles differ, so an unchanged list keeps its items.
		var (spacings, spacingIndex) = Sequences.SpacingList(style.LineHeight);
		if (!_spacingBox.Items.Cast<object>().Select(static o => o.ToString()).SequenceEqual(spacings))
		{
			_spacingBox.Items.Clear();
			_spacingBox.Items.AddRange(spacings.Select(static t => (object)t).ToArray());
		}
		_spacingBox.SelectedIndex = spacingIndex;
		// The last shape is offered only when a shown count carries a drawing symbol or the style
		// already uses "group". With five shapes, four are listed otherwise.
		int shapes = _countHasDrawing || style.CountShape == "group" ? Counts.Shapes.Count : Counts.Shapes.Count - 1;
		if (_countShapeBox.Items.Count != shapes)
		{
			_countShapeBox.Items.Clear();
			_countShapeBox.Items.AddRange(Counts.Shapes.Take(shapes).Select(static s => (object)s.Title).ToArray());
		}
		// The index is clamped to the list that is shown. For example, index 4 with four items
		// gives 3.
		_countShapeBox.SelectedIndex = Math.Min(Counts.ShapeIndex(style.CountShape), shapes - 1);
		// The size as one nominal height (p086), parked while you type.
		_countSizeShown = Counts.SizeText(style.CountSize);
		if (!_countSizeBox.ContainsFocus)
		{
			_countSizeBox.Text = _countSizeShown;
		}
		_countNumbersBox.Checked = style.CountNumbers;
	}

	// ── commits ──────────────────────────────────────────────────────────────

	// One gate for the sequence edits (p177).
	private bool CanEditSequence => _syncingInspector is false && _ready && Allowed(Command.Sequences) &&
		Allowed(Command.EditProperties);

	// Numbered ↔ plain (p037/p040); a mixed selection settles all-in. One batch.
	private void ToggleNumbered()
	{
		// An empty selection or a page without sequence.attach does nothing.
		if (!CanEditSequence || _selection.Count == 0 || !HasPageFunction("sequence.attach")) // absence is emptiness
		{
			return;
		}
		// Checked turns numbering off. Unchecked or Indeterminate turns it on, so a mixed
		// selection becomes all numbered.
		bool numbered = _numberedBox.CheckState != CheckState.Checked;
		_ = ExecAsync(Sequences.NumberedScript(_selection, numbered));
	}

	// One batch for the selected objects that have a sequence (p040).
	private void EditSequence(JsonObject patch)
	{
		if (!CanEditSequence)
		{
			return;
		}
		// Only selected markups that already have a sequence are edited. When none have one,
		// nothing is sent.
		List<string> ids = Sequences.WithSequence(SelectedMarkups());
		if (ids.Count == 0)
		{
			return;
		}
		// Every field of the patch is written onto each markup inside a single EditMarkupsAsync
		// call.
		EditMarkupsAsync(ids, markup =>
		{
			foreach (var (key, value) in patch)
			{
				Sequences.SetField(markup, key, value);
			}
		});
	}

	private void CommitSequencePrefix()
	{
		if (_syncingInspector || !_seqShown.HasSequence)
		{
			return;
		}
		JsonObject patch = Sequences.PrefixPatch(_seqPrefixBox.Text);
		// The value inside the patch is compared, not the raw text, so text that gives the shown
		// prefix sends nothing.
		if (Markup.Text(patch, "prefix") != _seqShown.Prefix)
		{
			EditSequence(patch);
		}
	}

	private void CommitSequenceSuffix()
	{
		if (_syncingInspector || !_seqShown.HasSequence)
		{
			return;
		}
		JsonObject patch = Sequences.SuffixPatch(_seqSuffixBox.Text);
		if (Markup.Text(patch, "suffix") != _seqShown.Suffix)
		{
			EditSequence(patch);
		}
	}

	private void CommitSequenceStep()
	{
		// The trimmed text is compared with the shown step in invariant culture, so retyping the
		// same number is not an edit.
		if (_syncingInspector || !_seqShown.HasSequence ||
			_seqStepBox.Text.Trim() == _seqShown.Step.ToString(System.Globalization.CultureInfo.InvariantCulture))
		{
			return;
		}
		JsonObject? patch = Sequences.StepPatch(_seqStepBox.Text);
		if (patch is not null)
		{
			EditSequence(patch);
		}
		else
		{
			// StepPatch returns null for input it cannot use. The field beeps and gets the shown
			// step back.
			RejectField(_seqStepBox, _seqShown.Step.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	private void CommitSequencePadding()
	{
		if (_syncingInspector || !_seqShown.HasSequence ||
			_seqPaddingBox.Text.Trim() == _seqShown.Padding.ToString(System.Globalization.CultureInfo.InvariantCulture))
		{
			return;
		}
		JsonObject? patch = Sequences.PaddingPatch(_seqPaddingBox.Text);
		if (patch is not null)
		{
			EditSequence(patch);
		}
		else
		{
			RejectField(_seqPaddingBox, _seqShown.Padding.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	// The next value to come (p039): one batch writes it; Enter and focus-out commit.
	private void CommitSequenceNext()
	{
		// Modified is used here instead of a text comparison. It is cleared before the script
		// runs, so the Leave that follows an Enter does not send the value a second time.
		if (_syncingInspector || !_seqShown.HasSequence || !_seqNextBox.Modified || !CanEditSequence)
		{
			return;
		}
		_seqNextBox.Modified = false;
		string? script = Sequences.SetNextScript(_seqShown.Key!, _seqNextBox.Text, Sequences.FormatId(_seqShown.FormatIndex));
		if (script is not null)
		{
			_ = ExecAsync(script);
		}
		else
		{
			// An unusable value gives no script. UpdateInspector refills the box from the model.
			System.Media.SystemSounds.Beep.Play();
			UpdateInspector(); // back to the next that stands
		}
	}

	// The control gets its old text back
	private void RejectField(TextBox box, string old)
	{
		// Called by the step, padding and count-size commits when their patch builder rejects the
		// input.
		System.Media.SystemSounds.Beep.Play();
		box.Text = old;
	}

	// Renumber (p039): one menu item per starting choice.
	private void ShowRenumberMenu()
	{
		if (!CanEditSequence || !HasPageFunction("renumber"))
		{
			return;
		}
		ContextMenuStrip menu = new();
		foreach (SequenceChoice choice in Sequences.RenumberChoices)
		{
			string from = choice.Id;
			menu.Items.Add(new ToolStripMenuItem(choice.Title, null, (_, _) =>
			{
				// The selection is read again on click, because it can change while the menu is
				// open.
				if (SelectedMarkups().Count == 0)
				{
					return; // every selected object deleted while the menu was open
				}
				// The ids are copied into a new collection when the item is clicked.
				_ = ExecAsync(Sequences.RenumberScript(SelectedMarkups(), [.. _selection], from));
			}));
		}
		// Disposal is posted so that it runs after the Closed handlers return, not inside the
		// menu's own event.
		menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
		menu.Show(_renumberButton, new Point(0, _renumberButton.Height));
	}

	// The size as one nominal height (p086) — Leave and Enter both commit; an
	// unparseable entry rejects with its old text
	private void CommitCountSize()
	{
		if (_syncingInspector || _countSizeBox.Text.Trim() == _countSizeShown)
		{
			return;
		}
		// Input counts as accepted only when ok is true and a patch is returned. Anything else
		// restores the shown size.
		var (ok, patch) = Counts.SizeEdit(_countSizeBox.Text);
		if (ok && patch is not null)
		{
			ApplyStyle(patch);
		}
		else
		{
			RejectField(_countSizeBox, _countSizeShown!);
		}
	}

	// Every point of the one selected count (p093).
	private void SelectEveryPointOfCount()
	{
		// This needs exactly one selected object and the page function.
		if (_selection.Count != 1 || !HasPageFunction("count.selectAll"))
		{
			return;
		}
		// No script is run when SelectAllScript returns null.
		string? script = Counts.SelectAllScript("measureCount", _selection[0]);
		if (script is not null)
		{
			_ = ExecAsync(script);
		}
	}

	// ── the drawing-set check (p084) ────────────────────────────────────────

	// Feature-detected, like the others (p011): newer builds expose both, older just
	// lack the rows.
	private async Task DetectSetCheckFeaturesAsync()
	{
		// The page returns a JSON string with two booleans. The && chains together with !! give
		// false rather than an error when window.allelin or a function is missing.
		var (setCheck, setCheckSet) = SetCheck.ParseDetect(Js.DecodeString(await ExecAsync(
			"JSON.stringify([!!(window.allelin && window.allelin.setCheck && typeof window.allelin.setCheck.run === 'function'), " +
			"!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.checkSet === 'function')])")));
		_pageHasSetCheck = setCheck;
		_pageHasSetCheckSet = setCheckSet;
		if (setCheck)
		{
			// Names added here are later checked by HasPageFunction, as Feature's "setCheck.run"
			// below implies.
			_pageFunctions.Add("setCheck.run");
		}
		if (setCheckSet)
		{
			_pageFunctions.Add("batch.checkSet");
		}
	}

	private ToolStripMenuItem AddSetCheckItem(ToolStripMenuItem document)
	{
		// Choosing the item starts CheckSetAsync without awaiting it.
		ToolStripMenuItem item = Gate(Doc(Feature(
			Item("Check Set…", Keys.None, (_, _) => _ = CheckSetAsync(), null),
			"setCheck.run")), Command.CheckSet);
		item.ToolTipText = "Check the sheets before issue: references to sheets not in the set, " +
			"duplicate and missing numbers, the drawing index, revision tags and unresolved markups";
		document.DropDownItems.Add(item);
		// The menu that was passed in is returned, so calls can be chained.
		return document;
	}

	/// <summary>
	/// The check runs in set mode only when a folder is set and it has at least one file.
	/// </summary>
	private bool SetCheckIsSet => _setFolder is not null && _setFiles.Count > 0; // the host carries the folder (p131)

	private async Task CheckSetAsync()
	{
		// Nothing happens unless the command is allowed, the page has setCheck.run, a document is
		// open and the page is ready.
		if (!Allowed(Command.CheckSet) || !_pageHasSetCheck || _docId is null || !_ready)
		{
			return;
		}
		// An open check window is reused: it is brought forward and rerun instead of opening a
		// second one.
		if (_setCheck is { IsDisposed: false })
		{
			_setCheck.Activate();
			await _setCheck.RunAsync(); // refresh in place
			return;
		}
		SetCheckForm form = new(SetCheckIsSet)
		{
			RunCheck = RunSetCheckAsync, ShowFinding = ShowFindingAsync,
			IgnoreFindings = IgnoreFindingsAsync, ExportReport = ExportSetCheckAsync,
		};
		// The slot is cleared only while it still holds this form, so closing an older window
		// cannot clear a newer one.
		form.FormClosed += (_, _) => { if (ReferenceEquals(_setCheck, form)) { _setCheck = null; } }; // single slot
		_setCheck = form;
		form.Show(this);
	}
}
