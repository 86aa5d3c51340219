using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// a measurement's value can be dragged away from its usual place; the engine's resetLabelPosition puts it back.
internal static class MeasureLabels
{
	public const string Title = "Reset Label Position";
	public const string Tip = "Put the measurement's value back in its usual place (drag the value, or its round grip, to move it)";
	public const string Why = "Select a measurement whose value you moved.";
	public const string ResetFunction = "resetLabelPosition";
	public const string StateFunction = "labelState";

	/// Whether a markup's value was moved: its style carries a labelOffset pair.
	public static bool Moved(JsonObject m) => m["style"] is JsonObject s && s["labelOffset"] is JsonArray o && o.Count == 2;

	public static bool AnyMoved(IEnumerable<JsonObject> markups) => markups.Any(m => Moved(m) && !Markup.Locked(m));

	/// The selection's label state from the engine's report, {"label":{"movable":n,"moved":m}}; null when nothing is movable.
	public static LabelContext? ParseContext(JsonElement m)
	{
		if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("label", out var l) || l.ValueKind != JsonValueKind.Object)
		{
			return null;
		}
		var movable = PageMessage.Int(l, "movable");
		return movable > 0 ? new LabelContext(movable, PageMessage.Int(l, "moved")) : null;
	}
}

/// How many selected markups could move their value, and how many have; the reset is offered when any has.
internal sealed record LabelContext(int Movable, int Moved)
{
	public bool CanReset => Moved > 0;
}
