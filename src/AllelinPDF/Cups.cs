namespace Allelin;

using System.Globalization;
using System.Linq;

// Reads lpstat/lpoptions output and builds the lp arguments for a print job.
internal static class Cups
{
	// Order preserved, duplicates merged.
	public static IReadOnlyList<string> ParsePrinters(string output) =>
		output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("lpstat:", StringComparison.Ordinal)).Distinct().ToList();

	public static string ParseDefault(string output)
	{
		// "lpstat: system default destination: HP_LaserJet" — absent entirely when no
		// default is set, which is an answer, not an error.
		foreach (var line in output.Split('\n'))
		{
			var marker = line.IndexOf("system default destination:", StringComparison.OrdinalIgnoreCase);
			if (marker >= 0)
			{
				var name = line[(marker + "system default destination:".Length)..].Trim();
				if (name.Length > 0)
				{
					return name;
				}
			}
		}
		return null;
	}

	// "PageSize/PageSize: Letter *A5 A4" and "media/Media: Letter *A5" both occur; the
	// asterisk marks the current choice. Custom sizes are not offered.
	public static (IReadOnlyList<PrinterPaper> Papers, string CurrentName) ParsePapers(string output)
	{
		var papers = new List<PrinterPaper>();
		string current = null;
		foreach (var line in output.Split('\n'))
		{
			var colon = line.IndexOf(':');
			if (colon < 0)
			{
				continue;
			}
			var key = line[..colon];
			if (!key.StartsWith("PageSize/", StringComparison.Ordinal) && !key.StartsWith("media/", StringComparison.Ordinal))
			{
				continue;
			}
			foreach (var raw in line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				var isCurrent = raw.StartsWith('*');
				var name = raw.TrimStart('*');
				if (name.Length == 0 || name.StartsWith("Custom", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				if (isCurrent && current is null)
				{
					current = name;
				}
				if (papers.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
				{
					continue;
				}
				var (width, height) = PrintPaper.SizeOfName(name) ?? (0, 0);
				papers.Add(new(name, width, height));
			}
		}
		return (papers, current);
	}

	public static PrinterInfo Info(string printer, string lpoptionsOutput)
	{
		var (papers, current) = ParsePapers(lpoptionsOutput);
		var (width, height) = current is null ? ((double)0, (double)0) : PrintPaper.SizeOfName(current) ?? (0, 0);
		return new(printer, papers, width, height, 18);
	}

	// With the empty default printer and default choices this returns little more than
	// the file and the scaling option.
	public static IReadOnlyList<string> LpArguments(PrintChoices c, string printer, string media, string title, string file)
	{
		var a = new List<string>();
		if (printer.Length > 0)
		{
			a.Add("-d");
			a.Add(printer);
		}
		if (c.Copies > 1)
		{
			a.Add("-n");
			a.Add(c.Copies.ToString(CultureInfo.InvariantCulture));
		}
		if (title.Length > 0)
		{
			a.Add("-t");
			a.Add(title);
		}
		if (!string.IsNullOrEmpty(media))
		{
			a.Add("-o");
			a.Add("media=" + media);
		}

		a.Add("-o");
		a.Add(c.Scale == PrintScale.Fit ? "print-scaling=fit" : "print-scaling=none");
		if (c.Scale == PrintScale.Fit)
		{
			a.Add("-o");
			a.Add("fit-to-page");
		}
		if (!c.AutoRotate && (!c.Tile || c.Scale == PrintScale.Fit))
		{
			a.Add("-o");
			a.Add("orientation-requested=3");
		}
		if (c.Colour == PrintColour.Gray)
		{
			a.Add("-o");
			a.Add("print-color-mode=monochrome");
		}
		a.Add(file);
		return a;
	}
}
