using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm : Form
{
	private sealed partial class le
	{
		/// <summary>
		/// A grouped parameter's two members in one row container, with the pair's glyph between them.
		/// </summary>
		internal TableLayoutPanel PairedRow(ValueTuple<string, string, string> first, ValueTuple<string, string, string> second)
		{
			var row = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, AutoSize = true,
				Margin = Padding.Empty, Dock = DockStyle.Fill };
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ijl.LogicalToDeviceUnits(22)));
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			row.Controls.Add(ijm(first));
			row.Controls.Add(new Label { Text = second.Item2, AutoSize = false, Dock = DockStyle.Fill,
				TextAlign = System.Drawing.ContentAlignment.MiddleRight, UseMnemonic = false,
				Tag = Chrome.MutedTag,
				Margin = new Padding(0, 0, ijl.LogicalToDeviceUnits(4), 0) });
			row.Controls.Add(ijm(second));
			return row;
		}
	}
	/// <summary>
	/// One position box a row owns, keyed by the value it edits.
	/// </summary>
	private sealed class PositionBox
	{
		public string key;
		public TextBox box;
		public le owner;
		/// <summary>
		/// Enter commits the typed position; Escape puts back the one shown.
		/// </summary>
		internal void OnKeyDown(object? sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = owner.ijl.CommitPositionAsync(key); }
			else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; box.Text = owner.ijl._positionShown.GetValueOrDefault(key) ?? ""; }
		}
		internal void OnCommit(object? sender, EventArgs e) => owner.ijl.CommitPositionAsync(key);
	}
	/// <summary>
	/// Builds the Form menu's items, each remembered by the form item it stands for.
	/// </summary>
	private sealed class FormMenu
	{
		public MainForm form;
		public ToolStripMenuItem menu;
		internal void Add(FormItem item, string text, Action run)
		{
			var menuItem = new ToolStripMenuItem(text, null, (_, _) => run());
			form._formMenuItems[item] = menuItem;
			menu.DropDownItems.Add(menuItem);
		}
		internal void Flatten() => _ = form.FlattenFormAsync();
		internal void ExportData() => _ = form.ExportFormDataAsync();
		internal void ImportData() => _ = form.ImportFormDataAsync();
	}
	/// <summary>
	/// Runs the given action once the form is shown, then unhooks itself.
	/// </summary>
	private sealed class AfterShown
	{
		public MainForm form;
		public Action action;
		public EventHandler shown;
		internal void OnShown(object? sender, EventArgs e)
		{
			form.Shown -= shown;
			form.BeginInvoke(action);
		}
	}
	private sealed class VisibleWait
	{
		public EventHandler visible;
		public AfterShown afterShown;
	}
	/// <summary>
	/// Names a row by its key, or by its index where it has none.
	/// </summary>
	private sealed class RowNames
	{
		public List<Control> rows;
		public MainForm form;
		internal string KeyOf(Control r) => form._rowKeys.TryGetValue(r, out var k) ? k : "#" + rows.IndexOf(r);
	}
	/// <summary>
	/// The inspector's scroll toward a section header, parameterized on the section it was started
	/// for and the endpoints resolved then.
	/// </summary>
	private sealed class SectionScroll
	{
		public string id;
		public MainForm form;
		public double from;
		public double to;
		internal bool IsHeader(ValueTuple<Control, List<Control>> s) => s.Item1 is SectionHeader h && h.Section.Id == id;
		internal double OffsetOf(Control c) => form._inspector.PointToClient(c.PointToScreen(Point.Empty)).Y - form._inspector.AutoScrollPosition.Y;
		internal void ScrollTo(double y) => form._inspector.AutoScrollPosition = new Point(0, (int)Math.Round(y));
		internal void Step(double t) => ScrollTo(from + (to - from) * t);
	}
	/// <summary>
	/// One edge panel's show or hide: slides it by its parked width and, when hiding, takes it out
	/// of view once the slide is done.
	/// </summary>
	private sealed class FloatSlide
	{
		public MainForm form;
		public PanelSide side;
		public bool show;
		public Panel host;
		public int away;
		internal void Finish()
		{
			form._floatSlides.Remove(side);
			if (!show) host.Visible = false;
			form._away[side] = 0;
			form.PositionFloats();
			form.ApplyShades();
			form.PositionPins();
		}
		internal void Step(double t)
		{
			form._away[side] = (int)Math.Round(away * (show ? 1 - t : t));
			form.PositionFloats();
		}
	}
	/// <summary>
	/// One filmstrip height transition. A hide takes the strip out of view only when the slide is
	/// done, so it survives the collapse animation.
	/// </summary>
	private sealed class StripHeightSlide
	{
		public MainForm form;
		public bool show;
		public int h;
		internal void Finish()
		{
			form._stripSlide = null;
			if (!show) form._filmstripHost.Visible = false;
			form._filmstripHost.Height = h;
		}
		internal void Step(double t) => form._filmstripHost.Height = (int)Math.Round(h * (show ? t : (1 - t)));
	}
	/// <summary>
	/// Width companion of the filmstrip slide for the rail orientation. Animates
	/// ``_filmstripHost.Width``.
	/// </summary>
	private sealed class StripWidthSlide
	{
		public MainForm form;
		public bool show;
		public int w;
		internal void Finish()
		{
			form._stripSlide = null;
			if (!show) form._filmstripHost.Visible = false;
			form._filmstripHost.Width = w;
		}
		internal void Step(double t) => form._filmstripHost.Width = (int)Math.Round(w * (show ? t : (1 - t)));
	}
	/// <summary>
	/// Carries one pane's tint across a material change, repainting it and its pin under the
	/// faded colour.
	/// </summary>
	private sealed class PaneTintFade
	{
		public Control root;
		public MainForm form;
		public PanelSide side;
		public GlyphButton pin;
		public Color target;
		internal void Apply(Color c)
		{
			Chrome.Retint(root, form.PaneBack(side), c);
			form._paneTint[side] = c;
			root.Invalidate(invalidateChildren: true);
			pin.Invalidate();
		}
		internal void Step(double t) => Apply(Chrome.Mix(Chrome.Canvas, target, t));
		internal void Finish() => form._materialFades.Remove(side);
	}
	/// <summary>
	/// The Help menu's licence items: the store while a purchase can be made and checkout is open,
	/// Enter key… while no key is held, Deactivate once one is; none in a developer build.
	/// </summary>
	private sealed class LicenseMenu
	{
		public MainForm form;
		public ToolStripMenuItem buy;
		public ToolStripMenuItem enterKey;
		public ToolStripMenuItem deactivate;
		internal void OnBuy(object? sender, EventArgs e) => LicenseForm.ShowShared(form);
		internal async void OnDeactivate(object? sender, EventArgs e) => await UpgradePrompt.DeactivateAsync(form);
		internal void OnEnterKey(object? sender, EventArgs e) => LicenseForm.ShowShared(form);
		internal void Refresh()
		{
			var dev = Edition.DeveloperBuild;
			var licensed = Edition.License != null;
			buy!.Visible = !dev && !Edition.IsLicensed && LicenseConfig.CheckoutOpen;
			enterKey!.Visible = !dev && !licensed;
			deactivate!.Visible = !dev && licensed;
		}
		internal void OnOpening(object? sender, EventArgs e) => Refresh();
	}
	/// <summary>
	/// Checkbox items for the List menu's filters, each toggling one status, author, sheet or layer.
	/// </summary>
	private sealed class FilterMenu
	{
		public MainForm form;
		public ListArrangement? arrangement;
		internal ToolStripMenuItem Item(string title, bool on, Func<ListArrangement, ListArrangement> change)
		{
			var item = new ToolStripMenuItem(title.Replace("&", "&&"), null, (_, _) => form.SetListFilters(change(form._viewFilters)));
			item.Checked = on;
			return item;
		}
		internal ToolStripMenuItem StatusItem(string s) => Item(s, ListFilter.Has(arrangement!.Statuses, s, true), x => ListFilter.ToggleStatus(x, s));
		internal ToolStripMenuItem AuthorItem(string s) => Item(s, ListFilter.Has(arrangement!.Authors, s, false), x => ListFilter.ToggleAuthor(x, s));
		internal ToolStripMenuItem SheetItem(string s) => Item(s, ListFilter.Has(arrangement!.Sheets, s, false), x => ListFilter.ToggleSheet(x, s));
		internal ToolStripMenuItem LayerItem(string s) => Item(s, ListFilter.Has(arrangement!.Layers, s, false), x => ListFilter.ToggleLayer(x, s));
		internal void OnChangesSince(object? sender, EventArgs e) => _ = form.AskChangesSinceAsync(true);
		internal void OnClear(object? sender, EventArgs e) => form.ClearListFilters();
	}
	/// <summary>
	/// The manager: the built-ins and every saved name, with what Apply, Rename, Delete and Reset
	/// do with the two sets kept apart — a changed default is reset, and only a name the author
	/// chose is renamed or deleted.
	/// </summary>
	private sealed class ListViewManager
	{
		public ListBox list;
		public List<SavedListView> views;
		public Label detail;
		public Button apply;
		public Button rename;
		public Button delete;
		public Button reset;
		public MainForm form;
		internal SavedListView? Selected()
		{
			return list.SelectedIndex >= 0 && list.SelectedIndex < views.Count ? views[list.SelectedIndex] : null;
		}
		internal void Reload(string? select)
		{
			var defs = ListViews.Stored;
			views = ListViews.Effective(defs);
			list.Items.Clear();
			foreach (var v in views)
			{
				var tag = ListViews.IsChanged(defs, v.Name) ? "  (built-in, changed)" :
					ListViews.IsBuiltin(v.Name) ? "  (built-in)" : "";
				list.Items.Add(v.Name + tag);
			}
			var at = views.FindIndex(v => v.Name == select);
			list.SelectedIndex = views.Count == 0 ? -1 : Math.Max(0, at);
		}
		internal void UpdateButtons()
		{
			var v = Selected();
			detail.Text = v == null ? "" : ListViews.Describe(v);
			apply.Enabled = v != null;
			rename.Enabled = delete.Enabled = v != null && !ListViews.IsBuiltin(v.Name);
			reset.Enabled = v != null && ListViews.IsChanged(ListViews.Stored, v.Name);
		}
		internal void OnSelectionChanged(object? sender, EventArgs e) => UpdateButtons();
		internal void OnApply(object? sender, EventArgs e) { var v = Selected(); if (v != null) form.ApplyListView(v); }
		internal void OnRename(object? sender, EventArgs e) { var v = Selected(); if (v != null && form.RenameListView(v.Name)) Reload(null); }
		internal void OnDelete(object? sender, EventArgs e) { var v = Selected(); if (v != null && form.DeleteListView(v.Name)) Reload(null); }
		internal void OnReset(object? sender, EventArgs e) { var v = Selected(); if (v != null) { form.ResetListView(v.Name); Reload(v.Name); } }
	}
	/// <summary>
	/// Pastes a trace sheet's text into the target window's trace and, for a move, removes it here
	/// afterwards. A failed paste shows its reason; an answer's note goes to the target.
	/// </summary>
	private async Task PasteTraceSheetAsync(string id, MainForm target, JsonObject? options, bool move)
	{
		var sheet = await TraceSheetTextAsync(id);
		if (sheet.Length == 0 || target.IsDisposed)
		{
			SystemSounds.Beep.Play();
			return;
		}
		var pageCallResult = await target.TracePageCallAsync("return JSON.parse(window.allelin.trace.pasteSheet(text, o));", TraceSheets.PasteArgs(sheet, options));
		var result = (!pageCallResult.Ok) ? (TraceSheetResult.None with { Reason = pageCallResult.Error }) : TraceSheetResult.Parse(pageCallResult.Value);
		if (!result.Ok)
		{
			ShowTraceResult(result);
			return;
		}
		if (move)
		{
			await ExecAsync(TraceSheets.RemoveAfterMove(id));
		}
		var note = result.Note;
		if (note != null)
		{
			target.TraceNote(note);
		}
		if (!target.IsDisposed)
		{
			target.Activate();
		}
	}
	/// <summary>
	/// Fetches the current document's history events and renders them, dropping an answer that a
	/// newer request or another document has overtaken.
	/// </summary>
	private async Task LoadHistoryAsync()
	{
		var id = _historyId;
		if (id == null || !_ready || IsDisposed)
		{
			return;
		}
		var generation = ++_historyGeneration;
		var value = HistoryEvents.Parse(await PageAsync("return window.allelin.history ? await window.allelin.history.events(id) : null;", HistoryEvents.Args(id)));
		if (IsDisposed || generation != _historyGeneration || id != _historyId)
		{
			return;
		}
		_historyEvents = value?.Events.ToList() ?? new List<HistoryEvent>();
		_historyNote = value?.Error is { Length: > 0 } error ? HistoryText.ServerUnavailable(error) : null;
		_historyLoading = false;
		RenderHistory();
	}
	/// <summary>
	/// Seeds the second pane's view sync from the tab's first one. Null when the tab or the request
	/// went away; false when the split has unsaved sheets or the seed was refused for a different
	/// page count.
	/// </summary>
	private async Task<bool?> SeedSplitAsync(MainForm tab, Func<bool> stale, CoreWebView2 core2)
	{
		if (tab.IsDisposed || !tab.DocumentUp)
		{
			return null;
		}
		var pageCallResult = await tab.PageAsyncOn(tab.FirstCore, "return window.allelin.viewsync.seedData()", new JsonObject());
		if (stale() || tab.IsDisposed)
		{
			return null;
		}
		if (!pageCallResult.Ok || pageCallResult.Value.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		var value = await PageAsyncOn(core2, "const d = typeof data === 'string' ? JSON.parse(data) : data; if (d && d.pageCount != null && d.pageCount !== window.allelin.state.pageCount) return -1; const n = window.allelin.viewsync.seed(d); window.allelin.viewsync.enableMirror(false); return n", SplitScripts.SeedArgs(pageCallResult.Value.GetString()), TimeSpan.FromMinutes(5.0));
		if (stale())
		{
			return null;
		}
		return tab._split.SheetsUnsaved ? false : (!value.Ok || value.Value.ValueKind != JsonValueKind.Number || !value.Value.TryGetInt32(out var seeded) || seeded >= 0);
	}
	/// <summary>
	/// One engine call whose answer is read as a trace-sheet result; a failed call carries its
	/// error as the reason.
	/// </summary>
	private async Task<TraceSheetResult> TraceResultAsync(string body, JsonObject? args)
	{
		var pageCallResult = await PageAsync(body, args);
		return (!pageCallResult.Ok) ? (TraceSheetResult.None with { Reason = pageCallResult.Error }) : TraceSheetResult.Parse(pageCallResult.Value);
	}
}
