/*
 * Helpers for printing pages as images: they build the arguments for the page script that renders
 * one page and choose resolution, copy count, orientation, colour and paper name. They also
 * convert a page's placement on paper from points to hundredths of an inch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal static class PrintPictures
{
	public const int DefaultDpi = 300;
	public const int MaxPixels = 8192;

	/// <summary>
	/// The script uses url, index and options, the same keys that Args builds.
	/// </summary>
	public const string Body = "return await window.allelin.printPageImage(url, index, options);";

	public static JsonObject Args(string url, int index, int dpi)
	{
		var options = new JsonObject { ["dpi"] = dpi, ["maxPx"] = MaxPixels };
		return new()
		{
			["url"] = url,
			["index"] = index,
			["options"] = options
		};
	}

	// Below 72 the printer's resolution is treated as unknown.
	public static int Dpi(int printerDpi) => printerDpi >= 72
		? Math.Min(printerDpi, DefaultDpi)
		: DefaultDpi;

	/// <summary>
	/// 72 points make an inch, so 72 points give 100 hundredths and 36 points give 50.
	/// </summary>
	public static double Hundredths(double points) => points * 100.0 / 72.0;

	// More copies than the printer can make are printed as repeated single-copy jobs.
	public static (int Driver, int Repeats) Copies(int copies, int printerMaximum)
	{
		// For example, 5 copies with a printer maximum of 1 give (1, 5), and 3 copies with a
		// maximum of 10 give (3, 1). A maximum of 0 counts as 1.
		copies = Math.Clamp(copies, 1, 999);
		return copies > Math.Max(1, printerMaximum) ? (1, copies) : (copies, 1);
	}

	public static bool Landscape(double pageWidth, double pageHeight, bool autoRotate, bool tiled) => (autoRotate || tiled) && pageWidth > pageHeight;

	public static bool Monochrome(PrintColour colour) => colour == PrintColour.Gray;

	public static string PaperName(PrintChoices choices, PrinterInfo printer)
	{
		var paper = PrintPaper.Find(choices.Paper);
		return paper is null ? null : PrintPaper.OfferedName(paper, printer) is { Length: > 0 } name ? name : null;
	}

	public static PrintRect OnPaper(double pageWidth, double pageHeight, double paperWidth, double paperHeight, double margin, PrintScale scale)
	{
		var rect = PrintLayout.Place(pageWidth, pageHeight, paperWidth, paperHeight, margin, scale == PrintScale.Fit);
		return new(Hundredths(rect.X), Hundredths(rect.Y), Hundredths(rect.Width), Hundredths(rect.Height));
	}

	public static string Preparing(int done, int total, string printer) => $"Preparing page {done + 1} of {total} for {printer}…";
}
