using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A custom tool: a markup tool and its settings, as they are saved in a file.
/// </summary>
internal sealed class ToolPreset {
	private ToolPreset(JsonObject json) {
		Root = json;
		string declared = Markup.Text(json, "name");
		Name = declared.Length > 0 ? declared : Type(json);
		ToolName = Type(json);
		Style = json["style"] as JsonObject;
		Preset = json["preset"] as JsonObject;
		Set = Markup.Text(json, "set").Trim();
	}

	/// <summary>The whole tool, as it was made.</summary>
	private JsonObject Root { get; }

	/// <summary>The name it gives itself, else the tool's.</summary>
	public string Name { get; }

	/// <summary>The tool's name.</summary>
	public string ToolName { get; }

	/// <summary>The style applied before it - stroke, fill, widths, font - or null.</summary>
	public JsonObject? Style { get; }

	/// <summary>The settings the tool is picked with, or null.</summary>
	public JsonObject? Preset { get; }

	/// <summary>The text under "set", trimmed, or "".</summary>
	public string Set { get; }

	/// <summary>All of it as it is saved in a file.</summary>
	public string Json => Root.ToJsonString();

	// ---- Reading ------------------------------------------------------------------------------

	private static string Type(JsonObject o) => Markup.Text(o, "type");

	/// <summary>The tool in the given text, or null if there is none that can be used.</summary>
	public static ToolPreset? Parse(string? json) {
		if (string.IsNullOrWhiteSpace(json)) return null;
		try {
			var root = JsonNode.Parse(json) as JsonObject;
			var tool = root is null ? null : Tools.Find(Type(root));
			return tool is not { Creates: true } ? null : new ToolPreset(root!);
		} catch (System.Text.Json.JsonException) {
			return null;
		}
	}

	// ---- Building a copy ----------------------------------------------------------------------

	/// <summary>
	/// A copy of this with the given name. With none, the new tool keeps its own - the one it
	/// carried, or the tool's, so a plain custom tool needn't be named.
	/// </summary>
	public ToolPreset WithName(string? name) {
		var json = (JsonObject)Root.DeepClone();
		if (!string.IsNullOrWhiteSpace(name)) json["name"] = name.Trim();
		else if (Markup.Text(json, "name").Length == 0) json["name"] = Name.Length > 0 ? Name : "Tool";
		return new ToolPreset(json);
	}

	/// <summary>True if it names text to type along with the tool.</summary>
	public bool HasText => Preset is not null && Markup.Text(Preset, "contents").Length > 0;

	// ---- Applying to a sheet ------------------------------------------------------------------

	/// <summary>
	/// Script that switches the tool on: deselects everything, applies the style if there is
	/// one, and picks the tool with its settings.
	/// </summary>
	public string ApplyScript(bool sticky = true) {
		string a = Js.Statement("select", new JsonArray());
		if (Style is not null) a += Js.Statement("setStyle", Style);
		a += Js.Statement("setTool", ToolName, new JsonObject { ["preset"] = Preset?.DeepClone() ?? new JsonObject(), ["sticky"] = sticky });
		return a + " 0";
	}

	// ---- A swatch for the toolbar -------------------------------------------------------------

	/// <summary>The colour the tool draws its outline in, or null if it changes none.</summary>
	public string? SwatchStroke => Styles.Colour(Style?["stroke"]) ?? Styles.Colour(Style?["color"]);

	/// <summary>The colour it fills with, or null if it doesn't.</summary>
	public string? SwatchFill => Styles.Colour(Style?["fill"]);

	/// <summary>
	/// A little square for the button's icon, as RGBA bytes: a frame in the outline colour, else
	/// in the given ink, and the fill, partly see-through, inside it.
	/// </summary>
	public byte[] SwatchRgba(int size, (int R, int G, int B) ink) {
		size = Math.Clamp(size, 4, 256);
		var pixels = new byte[size * size * 4];
		var line = Styles.Rgb(SwatchStroke) ?? ink;
		var fill = Styles.Rgb(SwatchFill);
		int border = Math.Max(1, size / 10), band = Math.Max(1, size / 7);
		for (int row = 0; row < size; row++)
			for (int col = 0; col < size; col++) {
				int distance = Math.Min(Math.Min(col - border, row - border),
					Math.Min(size - 1 - border - col, size - 1 - border - row));
				if (distance < 0) continue;
				int at = (row * size + col) * 4;
				if (distance < band) Put(pixels, at, line, 255);
				else if (fill is { } colour) Put(pixels, at, colour, 153);
			}
		return pixels;
	}

	private static void Put(byte[] px, int o, (int R, int G, int B) c, int alpha) {
		px[o] = (byte)c.R; px[o + 1] = (byte)c.G; px[o + 2] = (byte)c.B; px[o + 3] = (byte)alpha;
	}
}
