/*
 * Turns the JSON value a page reports for a rendered page into a PrintPageImage. It decodes the
 * base64 image from its data URL and reads width, height, page count and dpi as numbers.
 */
using System.Text.Json;

namespace Allelin;

// A rendered page image as the page reports it: a base64 data URL plus its size,
// page count and resolution. Anything malformed parses to null.
internal sealed record PrintPageImage(byte[] Png, double Width, double Height, int Pages, double Dpi)
{
	public static PrintPageImage Parse(JsonElement value)
	{
		try
		{
			if (value.ValueKind == JsonValueKind.String)
			{
				// A string value is taken as JSON text and parsed again. A null string becomes
				// "null", which is not an object, so it returns null.
				using var document = JsonDocument.Parse(value.GetString() ?? "null");
				return Parse(document.RootElement);
			}
			if (value.ValueKind != JsonValueKind.Object)
			{
				return null;
			}
			var dataUrl = value.TryGetProperty("dataUrl", out var url) && url.ValueKind == JsonValueKind.String
				? url.GetString() ?? ""
				: "";
			var comma = dataUrl.IndexOf(',');
			// The URL must start with data:image/ and have ";base64" just before its first comma,
			// as in "data:image/png;base64,...".
			if (!dataUrl.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0 || !dataUrl[..comma].EndsWith(";base64", StringComparison.Ordinal))
			{
				return null;
			}
			var png = Convert.FromBase64String(dataUrl[(comma + 1)..]);
			var width = Number(value, "width");
			var height = Number(value, "height");
			if (png.Length == 0 || width <= 0 || height <= 0)
			{
				return null;
			}
			// A missing, zero or negative page count becomes 1. A missing dpi stays 0.
			return new(png, width, height, Math.Max(1, (int)Number(value, "pages")), Number(value, "dpi"));
		}
		catch (Exception exception) when (exception is JsonException or FormatException)
		{
			return null;
		}

		// Absent, non-numeric or non-finite values read as 0, so a missing width or height fails
		// the check above.
		static double Number(JsonElement element, string key) =>
			element.TryGetProperty(key, out var number)
			&& number.ValueKind == JsonValueKind.Number
			&& number.TryGetDouble(out var result)
			&& double.IsFinite(result)
				? result
				: 0;
	}
}
