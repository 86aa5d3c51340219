// Part of the stand-in for Windows.Media.Ocr (WinRT): runs Debian's tesseract command and reads what it prints.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;

namespace Windows.Media.Ocr;

/// <summary>The tesseract command: its languages, a run, and its tsv output.</summary>
internal static class Tesseract
{
    static IReadOnlyList<(string Code, Language Language)>? _languages;

    /// <summary>The languages tesseract has data for, each with its tesseract code (eng) and tag (en); codes
    /// that are no language (osd, equ) or a variant of one (jpn_vert, spa_old) are left out. Read once.</summary>
    public static IReadOnlyList<(string Code, Language Language)> Languages()
    {
        if (_languages is { } known) return known;
        var (exit, output, error) = Run("--list-langs", CancellationToken.None);
        if (exit != 0) throw new PlatformNotSupportedException($"tesseract cannot list its languages: {error.Trim()}");
        // "List of available languages in "/usr/share/tesseract-ocr/5/tessdata/" (2):" and a code a line; older versions print to standard error.
        var listing = output.Contains("List of available languages") ? output : error;
        var languages = new List<(string Code, Language Language)>();
        foreach (var line in listing.Split('\n').Select(l => l.Trim()).SkipWhile(l => !l.StartsWith("List of available languages", StringComparison.Ordinal)).Skip(1))
            if (line.Length > 0 && TagFor(line) is { } tag && !languages.Any(l => l.Language.LanguageTag == tag))
                languages.Add((line, new(tag)));
        return _languages = languages;
    }

    /// <summary>Neutral cultures by their ISO 639-2 code, the codes tesseract's data files are named by.</summary>
    static readonly Lazy<Dictionary<string, string>> Neutral = new(() => CultureInfo.GetCultures(CultureTypes.NeutralCultures)
        .Where(c => c.Name.Length > 0 && c.Name.IndexOf('-') < 0)
        .GroupBy(c => c.ThreeLetterISOLanguageName)
        .ToDictionary(g => g.Key, g => g.First().Name));

    /// <summary>The tag for a tesseract code: eng → en, chi_sim → zh-Hans, srp_latn → sr-Latn; null for the rest.</summary>
    static string? TagFor(string code)
    {
        var parts = code.Split('_');
        // Chinese is the one language tesseract names by the other ISO 639-2 code.
        var iso = parts[0] == "chi" ? "zho" : parts[0];
        if (!Neutral.Value.TryGetValue(iso, out var language)) return null;
        return parts switch
        {
            [_] => language,
            [_, "sim"] => $"{language}-Hans",
            [_, "tra"] => $"{language}-Hant",
            [_, "vert"] => null,
            [_, { Length: 4 } script] => $"{language}-{char.ToUpperInvariant(script[0])}{script.Substring(1)}",
            _ => null,
        };
    }

    /// <summary>Runs tesseract with the arguments; cancelling kills it. A missing tesseract throws PlatformNotSupportedException.</summary>
    public static (int ExitCode, string Output, string Error) Run(string arguments, CancellationToken cancel)
    {
        var start = new ProcessStartInfo("tesseract", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        Process process;
        try
        {
            process = Process.Start(start)!;
        }
        catch (Win32Exception ex)
        {
            throw new PlatformNotSupportedException("Text recognition needs tesseract (apt-get install tesseract-ocr).", ex);
        }
        using (process)
        using (cancel.Register(() => { try { process.Kill(); } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { } }))
        {
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            cancel.ThrowIfCancellationRequested();
            return (process.ExitCode, output, error.GetAwaiter().GetResult());
        }
    }

    /// <summary>The words of tesseract's tsv output (level 5 rows), in lines by their page, block, paragraph and line numbers.</summary>
    public static OcrResult Parse(string tsv)
    {
        // level page_num block_num par_num line_num word_num left top width height conf text
        var words =
            from row in tsv.Split('\n').Skip(1)
            let cells = row.TrimEnd('\r').Split('\t')
            where cells.Length == 12 && cells[0] == "5" && !string.IsNullOrWhiteSpace(cells[11])
            let n = cells.Take(10).Select(c => int.Parse(c, CultureInfo.InvariantCulture)).ToArray()
            select (Line: (n[1], n[2], n[3], n[4]), Word: new OcrWord(cells[11].Trim(), new Rect(n[6], n[7], n[8], n[9])));
        return new([.. words.GroupBy(w => w.Line, w => w.Word).Select(line => new OcrLine([.. line]))]);
    }
}
