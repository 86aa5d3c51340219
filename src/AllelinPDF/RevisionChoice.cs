using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One revision choice the host hands the dialog: its kind, title and
/// number.
/// </summary>
internal sealed record RevisionChoice(
    RevisionChoiceKind Kind, string Title, string Number);
