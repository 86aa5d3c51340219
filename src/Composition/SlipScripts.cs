using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Scripts for slipping a sheet inside a set: matching by a file's name,
/// and the per-file move of a batch.
/// </summary>
internal static class SlipScripts
{
    /// <summary>Matching sheets by a finished file's name.</summary>
    public const string MatchBody =
        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
        "return JSON.parse(await window.allelin.matchSheets(url));";

    /// <summary>
    /// One file: match its sheets by the file's name; a single-sheet file
    /// against a single-sheet document maps first to first. No match
    /// answers 0.
    /// </summary>
    public const string BatchBody =
        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
        "if (window.allelin.detectSheetLabels) { " +
        "try { await window.allelin.detectSheetLabels(); } catch (e) {} } " +
        "const m = JSON.parse(await window.allelin.matchSheets(url)); " +
        "let map = m.matches; " +
        "if (!map.length && m.source.length === 1 && window.allelin.state.pageCount === 1) " +
        "map = [{ from: 0, to: 0, label: '' }]; " +
        "return map.length ? await window.allelin.slipSheet(map) : 0;";

    public static JsonObject Args(string url) => new() { ["url"] = url };
}

/// <summary>
/// Slipping a batch of files, file by file — the checking, the skip count
/// and its wording live here.
/// </summary>
internal sealed class SlipBatch
{
    private readonly List<string> _skipped = [];

    public SlipBatch(IReadOnlyList<SlipPair> pairs)
    {
        Pairs = pairs;
    }

    public IReadOnlyList<SlipPair> Pairs { get; }

    public int Replaced { get; private set; }

    public IReadOnlyList<string> Skipped => _skipped;

    /// <summary>
    /// 0 when the file couldn't be read; a save that fails isn't a win
    /// either — its edits would never reach the disk.
    /// </summary>
    public void Record(SlipPair pair, int replaced, bool saved)
    {
        if (replaced > 0 && saved)
        {
            Replaced++;
        }
        else
        {
            _skipped.Add(Path.GetFileName(pair.Current));
        }
    }

    public string Summary => SheetSets.BatchDone(Replaced, _skipped);
}
