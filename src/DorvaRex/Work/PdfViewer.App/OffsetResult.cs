using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// The engine's reply to offsetting a markup; a refusal comes as {"active":null,"ok":false,"reason":"…"}.
internal sealed record OffsetResult(
	bool? Active,
	bool Ok,
	int Count,
	int Skipped,
	string Text,
	string Reason)
{
	public static OffsetResult Parse(JsonElement m)
	{
		int Int(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
		string Str(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
		var active = m.TryGetProperty("active", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False ? a.GetBoolean() : (bool?)null;
		var ok = m.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
		return new OffsetResult(active, ok, Int("n"), Int("skipped"), Str("text"), Str("reason"));
	}

	public const string RefusedTitle = "Couldn't offset";

	/// For a refusal, the reason capitalised and closed with a full stop, or “Nothing to offset.” when none came; otherwise empty.
	public string RefusedText => Active == null && !Ok
		? Reason.Length > 0 ? char.ToUpperInvariant(Reason[0]) + Reason[1..] + "." : "Nothing to offset."
		: "";
}
