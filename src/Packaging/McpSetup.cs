/*
 * Builds the text that tells users how to connect an assistant: fixed notes, plus Snippets, which
 * makes one command line and two JSON configuration blocks, each starting exe with --mcp. Quote
 * makes the path a single shell word for PowerShell or a POSIX shell, and Json prints indented
 * JSON with LF line endings.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

static class McpSetup
{
	public const string Explanation = "Assistants such as Claude can read the documents you have open. Nothing leaves this computer unless you connect an assistant that runs elsewhere.";
	public const string FoldersNote = "Assistants can also read the PDFs in these folders, besides the documents and sets open in windows.";
	public const string OffNote = "Off: assistants can't connect until you choose Read only.";
	/// <summary>
	/// {0} is a placeholder for string.Format to fill.
	/// </summary>
	public const string CopySetupSubtitle = "Paste one of these into the assistant you use. Each starts {0} on this computer; AI assistants must be on in Options.";

	/// <summary>
	/// A path a'b becomes 'a''b' for PowerShell, and 'a'\''b' for a POSIX shell, which closes the
	/// quote, adds an escaped quote and reopens it.
	/// </summary>
	public static string Quote(string s, bool windows)
		=> windows ? "'" + s.Replace("'", "''") + "'" : "'" + s.Replace("'", @"'\''") + "'";

	static readonly System.Text.Json.JsonSerializerOptions Pretty = new()
	{
		WriteIndented = true,
		Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	/// <summary>
	/// Forcing LF gives identical text on every platform.
	/// </summary>
	public static string Json(JsonNode node) => node.ToJsonString(Pretty).Replace("\r\n", "\n");

	public static IReadOnlyList<Snippet> Snippets(string exe, bool windows)
	{
		JsonObject Entry(bool vscode)
		{
			var b = new JsonObject();
			// Only the VS Code shape carries a type field; the mcpServers shape omits it.
			if (vscode) b["type"] = "stdio";
			b["command"] = exe;
			b["args"] = new JsonArray("--mcp");
			return b;
		}

		return [
			new(
				"Claude Code",
				windows ? "Run in PowerShell" : "Run in a terminal",
				"claude mcp add --transport stdio allelin -- " + Quote(exe, windows) + " --mcp"),
			new(
				"Claude Desktop, Cursor and others",
				"The mcpServers entry of the app's MCP configuration file",
				Json(new JsonObject { ["mcpServers"] = new JsonObject { ["allelin"] = Entry(false) } })),
			new(
				"VS Code",
				"The servers entry of .vscode/mcp.json or the user configuration",
				Json(new JsonObject { ["servers"] = new JsonObject { ["allelin"] = Entry(true) } })),
		];
	}

	public sealed record Snippet(string Title, string Hint, string Text);
}
