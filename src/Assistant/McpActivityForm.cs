using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Allelin;

/// <summary>Newest-first list of the assistant activity log, re-read as it changes.</summary>
sealed class McpActivityForm : SheetForm
{
	/// <summary>The window's title, matching the Options nav entry.</summary>
	public const string Title = "AI Assistant Activity";

	/// <summary>What the empty state says, constant so the test that pins it names it.</summary>
	public const string EmptyText = "No requests yet. When an AI assistant reads your documents, each request is listed here.";

	public const string ListName = "AI assistant requests, newest first";

	/// <summary>One window at a time, choosing again raises the open one.</summary>
	static McpActivityForm? _shared;

	public static void ShowShared(McpActivityLog log)
	{
		if (_shared is null || _shared.IsDisposed) _shared = new McpActivityForm(log);
		_shared.Reload();
		if (!_shared.Visible) _shared.Show();
		if (_shared.WindowState == FormWindowState.Minimized) _shared.WindowState = FormWindowState.Normal;
		_shared.Activate();
	}

	readonly McpActivityLog _log;
	readonly Action _changed;
	readonly ListView _list = new()
	{
		View = View.Details,
		FullRowSelect = true,
		HeaderStyle = ColumnHeaderStyle.Nonclickable,
		BorderStyle = BorderStyle.None,
		Dock = DockStyle.Fill,
		HideSelection = false,
		MultiSelect = false,
		ShowItemToolTips = true,
		AccessibleName = ListName,
		AccessibleDescription = "Time, client, tool and the documents each request touched",
	};
	readonly Label _empty = new()
	{
		Text = EmptyText,
		AutoSize = false,
		TextAlign = ContentAlignment.MiddleCenter,
		Dock = DockStyle.Fill,
		AccessibleName = "No requests yet",
	};
	// Coalesces a burst of appends into one re-read.
	readonly System.Windows.Forms.Timer _later = new() { Interval = 200 };

	McpActivityForm(McpActivityLog log)
	{
		_log = log;
		Text = Title;
		// Scales with the screen's DPI.
		AutoScaleMode = AutoScaleMode.Dpi;
		Font = new Font("Segoe UI", 9F);
		StartPosition = FormStartPosition.CenterScreen;
		ShowInTaskbar = false;
		ShowIcon = false;
		MinimizeBox = false;
		ClientSize = new Size(LogicalToDeviceUnits(640), LogicalToDeviceUnits(420));
		MinimumSize = new Size(LogicalToDeviceUnits(420), LogicalToDeviceUnits(260));
		BackColor = Chrome.Surface;
		ForeColor = Chrome.Text;
		foreach (var (name, width) in new (string, int)[] { ("Time", 150), ("Client", 140), ("Tool", 160), ("Touched", 160) })
			_list.Columns.Add(new ColumnHeader { Text = name, Width = LogicalToDeviceUnits(width) });
		// The list and label keep their own colours unless set, so every
		// surface is set outright.
		_list.BackColor = Chrome.Surface;
		_list.ForeColor = Chrome.Text;
		_empty.ForeColor = Chrome.TextMuted;
		_empty.Padding = new Padding(LogicalToDeviceUnits(24));
		Controls.Add(_list);
		Controls.Add(_empty);
		_empty.BringToFront();
		_later.Tick += (_, _) => { _later.Stop(); Reload(); };
		// The event arrives on whatever thread touched the log; a closed window
		// subscribes to nothing.
		_changed = () =>
		{
			if (IsDisposed || !IsHandleCreated) return;
			BeginInvoke(new Action(() => { if (!IsDisposed && Visible) { _later.Stop(); _later.Start(); } }));
		};
		_log.Changed += _changed;
		FormClosed += (_, _) => { _log.Changed -= _changed; _later.Dispose(); _shared = null; };
	}

	public void Reload()
	{
		var entries = _log.Read();
		_list.BeginUpdate();
		_list.Items.Clear();
		foreach (var e in entries)
		{
			var item = new ListViewItem([e.TimeText(), e.Client, e.Tool + (e.Ok ? "" : " (" + (string.IsNullOrEmpty(e.Error) ? "error" : e.Error) + ")"), e.TouchedText])
			{
				ToolTipText = e.Description(),
			};
			// Red is reserved for real errors; a refused or failed call is
			// shown softer than a successful one.
			if (!e.Ok) item.ForeColor = Chrome.TextMuted;
			_list.Items.Add(item);
		}
		_list.EndUpdate();
		_empty.Visible = entries.Count == 0;
	}
}
