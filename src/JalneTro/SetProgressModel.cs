using System.Globalization;

namespace Allelin;

/// <summary>
/// Turns a batch's pushed progress (<see cref="BatchProgressMessage"/>) into the operation
/// panel's label, and carries the stop request. File counts name the pass ("sheets" reads
/// sheet numbers, "clouds" draws clouds, otherwise the op's verb); step counts name the
/// current file and its sheet or markup.
/// </summary>
internal sealed class SetProgressModel
{
    private readonly string _verb;
    private int _done;
    private int _total;
    private bool _stopping;

    public SetProgressModel(SetOp op, int total)
    {
        _verb = SetText.Verb(op);
        _total = total;
        Label = SetText.Title(op) + "…";
    }

    public string Label { get; private set; }
    public int Done => _done;
    public int Total => Math.Max(1, _total);
    public bool Stopping => _stopping;

    /// <summary>After Stop is pressed the label no longer follows the runner's reports.</summary>
    public void Stop() { _stopping = true; Label = SetText.StoppingText; }

    public void Apply(BatchProgressMessage p)
    {
        if (_stopping) return;
        if (p.Total is int total && p.Done is int done)
        {
            _done = done;
            _total = total;
            var pass = p.Op == "sheets" ? "Reading sheet numbers:"
                : p.Op == "clouds" ? "Clouding" : _verb;
            Label = done >= total
                ? SetText.FinishingText
                : string.Create(CultureInfo.InvariantCulture, $"{pass} file {done + 1} of {total}…");
        }
        else if (p.Step is int step && p.Steps is int steps && p.File.Length > 0 && _total > 0)
        {
            var what = p.Op == "compare" ? "sheet" : "markup";
            Label = string.Create(CultureInfo.InvariantCulture,
                $"{_verb} file {Math.Min(_done + 1, _total)} of {_total}: {p.File}, {what} {step} of {steps}…");
        }
    }
}
