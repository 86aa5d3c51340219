namespace Allelin;

// The preview of one page image placed on a sheet of paper.
internal sealed record PrintPreviewState(PrintPageImage Image, (double Width, double Height) Paper, double Margin, bool Fit, string Text)
{
	// The image's rectangle in paper coordinates.
	public PrintRect Placed => PrintLayout.Place(Image.Width, Image.Height, this.Paper.Width, this.Paper.Height, Margin, Fit);

	// The paper inside a well of the given size, and the image's rectangle in that well.
	public (PrintRect Paper, PrintRect Page) InWell(double width, double height)
	{
		var paper = PrintLayout.PaperInWell(width, height, this.Paper.Width, this.Paper.Height, PrintLayout.WellInset);
		return (paper, PrintLayout.InWell(paper, Placed, this.Paper.Width));
	}
}
