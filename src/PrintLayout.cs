namespace Allelin;

// Placement of a page on paper and of paper inside the preview well.
internal static class PrintLayout
{
	public const double WellInset = 18;

	// Turns the paper to match the page's orientation when asked to.
	public static (double Width, double Height) Orient((double Width, double Height) paper, double pageWidth, double pageHeight, bool turn)
	{
		var (width, height) = paper;
		if (turn && pageWidth > 0 && pageHeight > 0 && pageWidth > pageHeight != width > height)
		{
			return (height, width);
		}
		return (width, height);
	}

	public static double FitScale(double pageWidth, double pageHeight, double paperWidth, double paperHeight, double margin)
	{
		if (pageWidth <= 0 || pageHeight <= 0)
		{
			return 1;
		}
		var width = Math.Max(1, paperWidth - 2 * margin);
		var height = Math.Max(1, paperHeight - 2 * margin);
		return Math.Min(width / pageWidth, height / pageHeight);
	}

	// The page centred on the paper, at its own size or fitted inside the margins.
	public static PrintRect Place(double pageWidth, double pageHeight, double paperWidth, double paperHeight, double margin, bool fit)
	{
		var scale = fit ? FitScale(pageWidth, pageHeight, paperWidth, paperHeight, margin) : 1;
		var width = pageWidth * scale;
		var height = pageHeight * scale;
		return new((paperWidth - width) / 2, (paperHeight - height) / 2, width, height);
	}

	public static PrintRect PaperInWell(double wellWidth, double wellHeight, double paperWidth, double paperHeight, double inset = WellInset)
	{
		if (paperWidth <= 0 || paperHeight <= 0)
		{
			return new(0, 0, 0, 0);
		}
		var fit = Math.Min(Math.Max(1, wellWidth - 2 * inset) / paperWidth, Math.Max(1, wellHeight - 2 * inset) / paperHeight);
		var width = Math.Round(paperWidth * fit);
		var height = Math.Round(paperHeight * fit);
		return new(Math.Round((wellWidth - width) / 2), Math.Round((wellHeight - height) / 2), width, height);
	}

	// The page's tile, translated from paper coordinates into the well.
	public static PrintRect InWell(PrintRect paper, PrintRect placed, double paperWidth)
	{
		var scale = paperWidth > 0 ? paper.Width / paperWidth : 0;
		return new(paper.X + placed.X * scale, paper.Y + placed.Y * scale, placed.Width * scale, placed.Height * scale);
	}

	public static string Inches(double points)
	{
		var inches = points / 72.0;
		// 0.05″ is about 3.6 points — well under any margin this app offers —
		// and snapping whole inches to one decimal always printed "1.0 in".
		return Math.Abs(inches - Math.Round(inches)) < 0.05 ? Math.Round(inches).ToString(System.Globalization.CultureInfo.InvariantCulture) : inches.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
	}
}
