namespace Allelin;

using System;
using System.Globalization;

/// <summary>
/// The <c>progress</c> notification of a long PDF tool, reduced to the one label the bar shows. Both
/// run controllers read progress the same way, a <c>{ done, total, file }</c> object while writing
/// many files and a <c>{ step, steps, label }</c> object while working on one, so their caption
/// formatting lives here once instead of being typed out twice.
/// </summary>
internal sealed class DocToolsProgressModel
{
    /// <summary>The verb a progress line opens with: "Combining", "Reducing" or "Making the PDF/A copy".</summary>
    public const string CombineVerb = "Combining";
    public const string ReduceVerb = "Reducing";
    public const string PdfAVerb = "Making the PDF/A copy";

    /// <summary>
    /// The bar's note once <c>Stop</c> ran: until the cancelled result lands the label says so rather
    /// than keeping a progress caption under a live Stop button.
    /// </summary>
    public const string StoppingText = "Stopping…";

    /// <summary>
    /// The caption while the determinate bar is full but a result has not landed yet: Combining writes
    /// its file afterwards and a write can take seconds, so resting the bar at "Combining file 3 of
    /// 3…" that whole time misreads as a frozen step rather than the job finishing.
    /// </summary>
    public const string WritingText = "Writing the combined file…";

    private readonly string _verb;
    private int _done;
    private int _total;
    private bool _determinate;

    public DocToolsProgressModel(string verb)
    {
        _verb = verb;
        Label = verb + "…";
    }

    /// <summary>The status label the bar shows.</summary>
    public string Label { get; private set; }

    /// <summary>
    /// True once the run was asked to cancel. Later progress reports are then ignored, so the
    /// "Stopping…" note is not repainted with a progress caption.
    /// </summary>
    public bool Stopping { get; private set; }

    /// <summary>
    /// True once a progress report carried a usable <c>done</c>/<c>total</c> (or <c>step</c>/
    /// <c>steps</c>) pair. The bar is indeterminate up to then, and steady once it is.
    /// </summary>
    public bool Determinate => _determinate;

    /// <summary>
    /// The determinate count, clamped at the total so an off-by-one report cannot paint past the end;
    /// meaningless until <see cref="Determinate"/> is set. <see cref="Total"/> is held at >= 1 so a
    /// poll can divide without guarding.
    /// </summary>
    public int Done => _done;

    public int Total => Math.Max(1, _total);

    /// <summary>
    /// The determinate count as a 0..1 fraction of the total, the overlay bar's fill width. Zero
    /// while indeterminate, where that bar animates instead.
    /// </summary>
    public double Fraction =>
        _total > 0 ? Math.Clamp((double)_done / _total, 0d, 1d) : 0d;

    /// <summary>
    /// Stop pressed. The label says what is actually happening, and later progress reports are
    /// ignored.
    /// </summary>
    public void Stop()
    {
        Stopping = true;
        Label = StoppingText;
    }

    /// <summary>
    /// Fold one progress report into the model. Cancelled or after Stop, the report is ignored so it
    /// cannot overwrite the "Stopping…" caption.
    /// </summary>
    public void Apply(DocToolsProgressMessage p)
    {
        if (Stopping || p.Cancelled)
        {
            return;
        }

        if (p.Done is int done && p.Total is int total && total > 0)
        {
            _determinate = true;
            _done = Math.Clamp(done, 0, total);
            _total = total;
            // A full bar is not yet the end of the run: Combining still writes its file after the last
            // done/total, and until that result lands the bar would read as stalled.
            Label = done >= total
                ? WritingText
                : string.Create(
                    CultureInfo.CurrentCulture,
                    $"{_verb} file {done + 1} of {total}…") +
                  (p.File.Length > 0 ? " (after " + p.File + ")" : "");
        }
        else if (p.Step is int step && p.Steps is int steps && steps > 0)
        {
            _determinate = true;
            _done = Math.Clamp(step, 0, steps);
            _total = steps;
            Label = (p.Label.Length > 0 ? p.Label : _verb) + "…";
        }
    }
}
