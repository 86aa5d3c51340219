using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// Create Stamp: words (rubber stamps) or a picture on a page (PDF-R1). A text stamp is
/// typed and coloured; a picture keeps its own colours, with its white paper taken away.
/// Either is placed and moved like any other - the dialog only decides what gets saved.
/// </summary>
internal sealed class StampDialog : SheetForm
{
    /// <summary>Turns the stamp's own PDF into the picture it places, off the screen.</summary>
    public delegate Task<(Stamps.PdfStamp Stamp, string Name)> PdfMaker(string path, int page);

    public sealed record Answer(string Title, string Subtitle, IReadOnlyList<string> Fields, int Shape, int Colour,
        SignaturePicture? Picture = null, ToolPreset? Pdf = null);

    public static Answer? Ask(IWin32Window owner, PdfMaker makePdf)
    {
        using var d = new StampDialog(makePdf);
        if (d.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }
        if (d._pictureKind.Checked && d._pdf is { } pdf)
        {
            return Stamps.Renamed(pdf.Entry, d._name.Text) is { } moved
                ? new Answer(d._name.Text.Trim(), "", Array.Empty<string>(), 0, 0, Pdf: moved)
                : null;
        }
        if (d._pictureKind.Checked)
        {
            return d.PictureNow() is { } given ? new Answer(d._name.Text.Trim(), "", Array.Empty<string>(), 0, 0, given) : null;
        }
        return new Answer(d._title.Text.Trim(), d._subtitle.Text,
            d._fields.Where(f => f.Checked).Select(f => (string)f.Tag!).ToList(),
            d._shape.SelectedIndex, d._colour.SelectedIndex);
    }

    private readonly PdfMaker _makePdf;
    private readonly ComboBox _page = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(160), AccessibleName = "Page of the PDF" };
    private readonly Label _pdfNote = new()
    {
        Text = "A PDF stamp stays sharp at any size and keeps its own transparency.",
        AutoSize = true,
    };
    private readonly List<Control> _paperRow = new();
    private readonly List<Control> _pageRow = new();
    private readonly List<Control> _noteRow = new();
    // The page on screen and its path: clicking the page being shown asks nothing again.
    private string? _pdfPath;
    private Stamps.PdfStamp? _pdf;
    private bool _fillingPages;
    // The file is being drawn for placing - the button says so, and Create waits for it.
    private bool _makingPdf;
    private readonly RadioButton _textKind = new() { Text = "Text", AutoSize = true, Checked = true };
    private readonly RadioButton _pictureKind = new() { Text = "Picture or PDF", AutoSize = true };
    private readonly TextBox _name = new() { PlaceholderText = "e.g. Firm Approval", Width = Units.X(260), MaxLength = 80 };
    private readonly Button _choose = new() { Text = "Choose File…", AutoSize = true };
    private readonly PaperPreview _preview = new(300, 150, "Preview of the stamp");
    private readonly CheckBox _transparent = new() { Text = "Make white paper transparent", AutoSize = true, Checked = true };
    private readonly FlatSlider _threshold = new()
    {
        Minimum = 150,
        Maximum = 254,
        Value = 230,
        TickStyle = TickStyle.None,
        SmallChange = 1,
        LargeChange = 10,
        AutoSize = false,
        Width = Units.X(160),
        AccessibleName = "Remove paper lighter than",
    };
    private readonly Label _thresholdValue = new() { AutoSize = true };
    private readonly List<Control> _textRows = new();
    private readonly List<Control> _pictureRows = new();
    private byte[]? _source;
    private int _sourceWidth;
    private int _sourceHeight;
    private readonly TextBox _title = new() { PlaceholderText = "CHECKED", Width = Units.X(260) };
    private readonly TextBox _subtitle = new() { PlaceholderText = "Optional, e.g. by {author} on {date}", Width = Units.X(260) };
    private readonly List<CheckBox> _fields = new();
    private readonly ComboBox _shape = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(140) };
    private readonly ComboBox _colour = new() { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, Width = Units.X(140) };

    private StampDialog(PdfMaker makePdf)
    {
        _makePdf = makePdf;
        Text = "Create Stamp";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _shape.Items.AddRange(Stamps.Shapes.Select(s => (object)s.Title).ToArray());
        _shape.SelectedIndex = Stamps.DefaultShapeIndex;

        _colour.Items.AddRange(Stamps.Colours.Select(c => (object)c.Title).ToArray());
        _colour.SelectedIndex = Stamps.DefaultColourIndex;
        // Each colour's own swatch beside its name, in its own colour - picked by what it looks
        // like, not by a name the house style does not have (L-36).
        _colour.ItemHeight = LogicalToDeviceUnits(18);
        _colour.DrawItem += DrawColour;

        var kind = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        kind.Controls.AddRange(new Control[] { _textKind, _pictureKind });

        var shown = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        for (int column = 0; column < 2; column++)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            foreach (var field in Stamps.Fields.Skip(column * 3).Take(3))
            {
                var box = new CheckBox { Text = field.Title, Tag = field.Id, AutoSize = true };
                _fields.Add(box);
                panel.Controls.Add(box);
            }
            shown.Controls.Add(panel);
        }

        var grid = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8)),
        };
        Row("Stamp", kind);
        Row("Title", _title, _textRows);
        Row("Subtitle", _subtitle, _textRows);
        Row("Fields", shown, _textRows);
        Row("Shape", _shape, _textRows);
        Row("Colour", _colour, _textRows);

        _preview.Size = LogicalToDeviceUnits(_preview.LogicalSize);

        var choosing = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        choosing.Controls.AddRange(new Control[] { _choose, _preview });

        var paper = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        paper.Controls.AddRange(new Control[]
        {
            new Label { Text = "Lighter than", AutoSize = true, Margin = new Padding(0, LogicalToDeviceUnits(4), 0, 0) },
            _threshold, _thresholdValue,
        });
        _threshold.Height = LogicalToDeviceUnits(24);

        var details = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        details.Controls.AddRange(new Control[] { _transparent, paper });

        Row("Name", _name, _pictureRows);
        Row("File", choosing, _pictureRows);
        Row("Page", _page, _pictureRows, _pageRow);
        Row("Paper", details, _pictureRows, _paperRow);
        _pdfNote.MaximumSize = new Size(LogicalToDeviceUnits(300), 0);
        _pdfNote.ForeColor = Chrome.TextMuted;
        Row("", _pdfNote, _pictureRows, _noteRow);
        _page.SelectedIndexChanged += (_, _) =>
        {
            if (!_fillingPages && _pdfPath is not null && _page.SelectedIndex >= 0)
            {
                _ = LoadPdfAsync(_pdfPath, _page.SelectedIndex);
            }
        };
        _choose.Click += (_, _) => ChoosePicture();
        _transparent.CheckedChanged += (_, _) => RefreshPreview();
        _threshold.ValueChanged += (_, _) => RefreshPreview();
        _textKind.CheckedChanged += (_, _) => ShowKind();
        ShowKind();
        RefreshPreview();

        var create = new Button { Text = "Create", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { cancel, create });

        var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        body.Controls.Add(new Label
        {
            Text = "The stamp joins Tools ▸ Stamps and the Tool Chest. A text stamp's fields are filled in "
                + "each time it is placed; a picture keeps its colours, and a PDF stays sharp at any size.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(340), 0),
        });
        body.Controls.Add(grid);
        body.Controls.Add(buttons);
        Controls.Add(body);
        AcceptButton = create;
        CancelButton = cancel;
        // A press is not a Create - or Apply would set the page by a stamp not yet placed.
        create.Click += (_, _) =>
        {
            if (_pictureKind.Checked)
            {
                if (_name.Text.Trim().Length > 0 && !_makingPdf && (_pdf is not null || PictureNow() is not null))
                {
                    DialogResult = DialogResult.OK;
                    return;
                }
                System.Media.SystemSounds.Beep.Play();
                if (_name.Text.Trim().Length == 0) { _name.Focus(); return; }
                _choose.Focus();
                return;
            }
            if (_title.Text.Trim().Length == 0)
            {
                System.Media.SystemSounds.Beep.Play();
                _title.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
        };
        Shown += (_, _) => _title.Focus();

        /// <summary>Name, value and the whole line, in one place - so no row can lose a part (L-57).</summary>
        void Row(string label, Control control, List<Control>? rows = null, List<Control>? row = null)
        {
            var name = new Label
            {
                Text = label.Length > 0 ? label + ":" : "",
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0),
            };
            grid.Controls.Add(name);
            control.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
            grid.Controls.Add(control);
            rows?.AddRange(new Control[] { name, control });
            row?.AddRange(new Control[] { name, control });
        }
    }

    private void ShowKind()
    {
        SuspendLayout();
        foreach (var control in _textRows)
        {
            control.Visible = _textKind.Checked;
        }
        foreach (var control in _pictureRows)
        {
            control.Visible = _pictureKind.Checked;
        }
        ShowFileRows();
        ResumeLayout();
        (_textKind.Checked ? (Control)_title : _name).Focus();
    }

    // A PDF stamp has no details to set and no transparency to adjust - both were already
    // decided in the file - and offering them would only ask questions that change nothing.
    private void ShowFileRows()
    {
        if (!_pictureKind.Checked)
        {
            return;
        }
        foreach (var control in _paperRow)
        {
            control.Visible = _pdf is null;
        }
        foreach (var control in _noteRow)
        {
            control.Visible = _pdf is not null;
        }
        foreach (var control in _pageRow)
        {
            // Only when there is more than one page: with one there is nothing to choose,
            // and an empty question still costs a line.
            control.Visible = _pdf is { Pages: > 1 };
        }
    }

    private void ChoosePicture()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose your stamp as a PDF, or as a PNG or JPEG picture.",
            Filter = "Stamps (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg|PDF (*.pdf)|*.pdf|Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            InitialDirectory = Stamps.PictureFolder(AppSettings.StampPictureFolder),
            RestoreDirectory = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        AppSettings.StampPictureFolder = Path.GetDirectoryName(dialog.FileName) ?? "";
        if (Stamps.IsPdfPath(dialog.FileName))
        {
            _ = LoadPdfAsync(dialog.FileName, 0);
            return;
        }
        LoadPicture(dialog.FileName);
    }

    /// <summary>
    /// A chosen PDF: the page is drawn where pages are drawn - on the worker, into the stamp's
    /// own file - so it opens in this session and every one after. The button says it is at
    /// work until it has; a file that will not draw is said so, not thrown.
    /// </summary>
    private async Task LoadPdfAsync(string path, int page)
    {
        _makingPdf = true;
        _choose.Text = "Placing the page...";
        var made = await _makePdf(path, page);
        _makingPdf = false;
        _choose.Text = "Choose File…";
        if (!made.Stamp.Ok)
        {
            return;
        }
        // A picture chosen while the page was drawing must not be overwritten once the
        // page arrives - the choice most recently made is the one that stands.
        if (_makingPdf || _textKind.Checked)
        {
            return;
        }
        // The name has not been set yet, so the one the page was placed under is offered -
        // the same name Place will actually use.
        if (_name.Text.Trim().Length == 0)
        {
            _name.Text = made.Name;
        }
        // A different file replaces the one before it - pages of two files must not be offered
        // together - and a page found again is shown at once rather than asked for again.
        if (path == _pdfPath && made.Stamp is var found && found.Entry is { } entry)
        {
            _pdfNote.Text = $"{Path.GetFileName(found.Path)} - page {found.Page + 1} of {found.Pages}. "
                + "Kept in Program Files, so it is the same stamp wherever it is used.";
        }
        else
        {
            _pdfPath = path;
            _fillingPages = true;
            _page.Items.Clear();
            for (int i = 0; i < made.Stamp.Pages; i++)
            {
                _page.Items.Add($"Page {i + 1} of {made.Stamp.Pages}");
            }
            _page.SelectedIndex = page;
            _fillingPages = false;
            SuspendLayout();
            ShowFileRows();
            ResumeLayout();
        }
        _pdf = made.Stamp;
        RefreshPreview();
    }

    private void LoadPicture(string path)
    {
        try
        {
            using var image = Image.FromFile(path);
            var (width, height) = Stamps.PictureFit(image.Width, image.Height);
            using var corrected = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var surface = Graphics.FromImage(corrected))
            {
                // Clear first: an image's first pixel need not be empty, and a transparent
                // value at any single point would then survive into the whole corrected copy.
                surface.Clear(Color.Transparent);
                surface.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                surface.DrawImage(image, 0, 0, width, height);
            }
            var pixels = SignatureDialog.Pixels(corrected, out int stride);
            if (stride != width * 4)
            {
                throw new InvalidOperationException("unexpected stride");
            }
            _source = pixels;
            _sourceWidth = width;
            _sourceHeight = height;
        }
        catch (Exception ex) when (ex is OutOfMemoryException or ArgumentException or InvalidOperationException
            or IOException or ExternalException)
        {
            System.Media.SystemSounds.Beep.Play();
            Alert.Show(this, "That picture couldn't be opened.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _pdf = null;
        _pdfPath = null;
        if (_name.Text.Trim().Length == 0)
        {
            _name.Text = Path.GetFileNameWithoutExtension(path);
        }
        RefreshPreview();
        // A picture has no pages to choose between - the list, and the note above it, go.
        SuspendLayout();
        ShowFileRows();
        ResumeLayout();
    }

    /// <summary>The stamp as it currently stands - never a stamp whose whites have been missed (L-50).</summary>
    private SignaturePicture? PictureNow() => _source is null
        ? null
        : Stamps.Picture(_source, _sourceWidth, _sourceHeight, _transparent.Checked, _threshold.Value);

    private void RefreshPreview()
    {
        _threshold.Enabled = _transparent.Checked;
        _thresholdValue.Text = _threshold.Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // What the page shows has no shape to draw - the file is shown as itself.
        if (_pdf is not null)
        {
            return;
        }
        _preview.Picture = PictureNow() is { } picture ? SignatureDialog.ToBitmap(picture, true) : null;
    }

    /// <summary>
    /// A colour named and swatched in its own colour - picked by what it looks like, without a
    /// name the house style does not have (L-36).
    /// </summary>
    private void DrawColour(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0)
        {
            return;
        }
        var (title, value) = Stamps.Colours[e.Index];
        var (r, g, b) = Theme.Rgb(value) ?? (0, 0, 0);
        int swatch = e.Bounds.Height - 6;
        var patch = new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 3, swatch, swatch);
        using (var brush = new SolidBrush(Color.FromArgb(r, g, b)))
        {
            e.Graphics.FillRectangle(brush, patch);
        }
        e.Graphics.DrawRectangle(SystemPens.ControlDark, patch);
        TextRenderer.DrawText(e.Graphics, title, e.Font!, new Point(patch.Right + 6, e.Bounds.Y + 1), e.ForeColor);
        e.DrawFocusRectangle();
    }
}
