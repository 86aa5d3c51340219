namespace Allelin;

/// <summary>
/// How one PDF page becomes a sheet: the kind of decision made and the label it gives.
/// </summary>
internal sealed record RenameDecision(RenameKind Kind, string Label);
