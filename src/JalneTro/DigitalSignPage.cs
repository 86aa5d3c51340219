using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The options of one signature, as the form gathers them.
/// </summary>
internal sealed record SignOptions(string Reason, string Location, string Contact, bool Lock,
	string Appearance, int Page, string Picture = null, string Image = null)
{
	/// The options as the page's sign call takes them; a picture goes only with the
	/// picture appearance, an image only with the box.
	public JsonObject ForPage(string signer)
	{
		var o = new JsonObject
		{
			["name"] = signer,
			["reason"] = Reason,
			["location"] = Location,
			["contact"] = Contact,
			["lock"] = Lock,
			["appearance"] = Appearance,
			["page"] = Page,
		};
		if (Appearance == "picture" && Picture != null) o["picture"] = Picture;
		if (Appearance == "box" && Image != null) o["image"] = Image;
		return o;
	}
}

/// <summary>
/// The scripts the page runs to sign a document and to list its signatures, and the
/// reading of their answers.
/// </summary>
internal static class DigitalSignPage
{
	/// How long a click of Sign may take.
	public static readonly TimeSpan SignTimeout = TimeSpan.FromMinutes(10);

	/// Whether the page can sign, and the selected signature picture, in one call.
	public const string PrepareBody =
		"const d = window.allelin.digitalSignatures; if (!d) return [JSON.stringify({ ok: false, "
	  + "reason: \"This drawing view can't sign documents.\" }), null]; "
	  + "return [d.canSign(), d.selectedPicture(ids)];";

	/// Sign the open document with the given options.
	public const string SignBody =
		"return await window.allelin.digitalSignatures.sign(options);";

	/// What the page says about the document's signatures.
	public const string ListBody =
		"const d = window.allelin.digitalSignatures; return d ? d.list() : JSON.stringify({ signatures: [], docMDP: null });";

	public static JsonObject PrepareArgs(IEnumerable<string> selection)
		=> new() { ["ids"] = new JsonArray(selection.Select(s => (JsonNode)s).ToArray()) };

	public static JsonObject SignArgs(SignOptions options, string signer)
		=> new() { ["options"] = options.ForPage(signer) };

	/// <summary>
	/// Unpacks the prepare answer: whether the page can sign, and the selected picture
	/// when there is one. An answer that can't be read comes back not ok.
	/// </summary>
	public static (JsonObject Account, JsonObject Pictures) ParsePrepare(JsonElement answer)
	{
		JsonObject account = null;
		JsonObject pictures = null;
		if (answer.ValueKind == JsonValueKind.String)
		{
			// A script result may travel as JSON text.
			string text = answer.GetString();
			if (!string.IsNullOrEmpty(text))
			{
				try { answer = JsonDocument.Parse(text).RootElement.Clone(); }
				catch (JsonException) { /* not JSON after all: read it as the text it is */ }
			}
		}
		if (answer.ValueKind == JsonValueKind.Array)
		{
			JsonElement[] step = answer.EnumerateArray().ToList().ToArray();
			if (step.Length > 0) account = DigitalSign.Parse(step[0]);
			if (step.Length > 1) pictures = DigitalSign.Parse(step[1]);
		}
		return (account ?? new JsonObject { ["ok"] = false, ["reason"] = "The document isn't ready." },
			pictures is { Count: > 0 } ? pictures : null);
	}

	/// Whether an answer is the page's own "ok".
	public static bool Ok(JsonObject o) => o?["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok;

	/// The page's own reason an answer gave, or the fallback when it gave none.
	public static string Reason(JsonObject o, string fallback)
	{
		string text = o != null ? Markup.Text(o, "reason") : null;
		return !string.IsNullOrEmpty(text) ? text : fallback;
	}

	/// <summary>
	/// Judges a finished script call: whether the sign finished, and the reason when it
	/// didn't.
	/// </summary>
	public static (bool Ok, string Reason) ParseSign(PageCallResult answer)
	{
		if (!answer.Ok) return (false, answer.Error);
		JsonObject result = DigitalSign.Parse(answer.Value);
		if (Ok(result)) return (true, "");
		string error = result != null ? Markup.Text(result, "error") : null;
		return (false, !string.IsNullOrEmpty(error) ? error : DigitalSignText.NotMade);
	}
}

/// <summary>
/// What the digital-signature menu offers, each a pure decision, apart from the form.
/// </summary>
internal static class DigitalSignMenu
{
	public const string SignTitle = "Sign Digitally…";
	public const string ListTitle = "Signatures…";

	public static bool SignEnabled(bool pro, bool ready, bool hasFile, int pages)
		=> pro && ListEnabled(ready, hasFile, pages);

	public static bool ListEnabled(bool ready, bool hasFile, int pages)
		=> ready && hasFile && pages > 0;

	/// Why Sign Digitally is dimmed without a license.
	public static string SignTooltip(bool pro)
		=> pro ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
}

/// <summary>
/// One row of the signatures window, read from the page's signatures list.
/// </summary>
internal sealed record SignatureRow(string Status, string Who, IReadOnlyList<string> Lines)
{
	public string Glyph => Status switch { "valid" => "✔", "untrusted" => "⚠", _ => "✖" };

	/// Green for a signature you can rely on, amber for one whose signer this computer
	/// doesn't trust, red for one that is wrong or can't be checked.
	public string Colour => Status switch { "valid" => "#2E9E4F", "untrusted" => "#FF7A1A", _ => "#E00000" };

	public string StatusText => Status switch
	{
		"valid" => "Valid",
		"untrusted" => "Valid, signer not trusted",
		"invalid" => "Invalid",
		_ => "Can't be checked",
	};

	public static SignatureRow Of(JsonObject s)
	{
		string status = Markup.Text(s, "status");
		status = !string.IsNullOrEmpty(status) ? status : "error";
		string who = Markup.Text(s, "signer");
		who = !string.IsNullOrEmpty(who) ? who : Markup.Text(s, "name");
		who = !string.IsNullOrEmpty(who) ? who : "Unknown signer";

		var lines = new List<string>();
		string date = Markup.Text(s, "date");
		string time = Markup.Text(s, "signingTime");
		if (DateTime.TryParse(time, System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AdjustToUniversal
			| System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime at))
			date = at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
		string where = Markup.Text(s, "field");
		if (s["invisible"] is JsonValue jv && jv.TryGetValue<bool>(out bool invisible) && invisible)
			where += ", invisible";
		else if (s["page"] is JsonValue jp && jp.TryGetValue<int>(out int page))
			where += $", sheet {page + 1}";
		lines.Add($"Signed {date} · {where}");

		foreach ((string key, string label) in new[] { ("reason", "Reason"), ("location", "Location"), ("contact", "Contact") })
		{
			string v = Markup.Text(s, key);
			if (!string.IsNullOrEmpty(v)) lines.Add($"{label}: {v}");
		}
		if (s["lock"] is JsonObject l)
			lines.Add(Markup.Text(l, "method") == "DocMDP"
				? "Certified: no changes allowed after signing"
				: "Locks its field after signing");
		string message = Markup.Text(s, "message");
		if (!string.IsNullOrEmpty(message)) lines.Add(message);
		return new SignatureRow(status, who, lines);
	}

	public static List<SignatureRow> All(JsonObject result)
		=> ((result["signatures"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
			.Select(Of).ToList();

	/// Lines above the list: no signatures, a certified document, or the page's error.
	public static List<string> Notes(JsonObject result)
	{
		var lines = new List<string>();
		if (All(result).Count == 0)
			lines.Add(DigitalSignText.NoSignatures);
		if (result["docMDP"] is JsonValue doc && doc.TryGetValue<int>(out int level) && level == 1)
			lines.Add(DigitalSignText.Certified);
		string error = Markup.Text(result, "error");
		if (!string.IsNullOrEmpty(error)) lines.Add(error);
		return lines;
	}
}
