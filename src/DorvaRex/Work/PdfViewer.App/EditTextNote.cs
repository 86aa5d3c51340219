using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// the engine refuses a pick with {"ok":false,"reason":"…"}; the reason is shown for Time.
internal static class EditTextNote
{
	public static readonly TimeSpan Time = TimeSpan.FromSeconds(6);

	/// A refused pick's reason, trimmed; null when the reply is no refusal or gives no reason.
	public static string? Note(JsonElement m)
	{
		if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.False)
		{
			return null;
		}
		var reason = m.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? (r.GetString() ?? "").Trim() : "";
		return reason.Length > 0 ? reason : null;
	}
}
