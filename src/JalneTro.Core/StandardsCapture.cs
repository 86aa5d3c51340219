using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Everything the wizard's classifier reads, gathered off the page and out of the settings store. Shape-only: nothing here decides what a crate is, it only carries what was true at the moment of the ask.</summary>
///
/// <param name="ToolDefaults">tool key to defaults snapshot</param>
/// <param name="HotColours">(name, colour) pairs</param>
/// <param name="Subjects">really stored</param>
/// <param name="Statuses">really stored</param>
/// <param name="DefaultScale">null when the chain gives none</param>
/// <param name="DepthUnit">"" when unknown</param>
/// <param name="AuthorRule">"" when the drawing uses OS identity</param>
/// <param name="LastHeaderSpec">null when none was remembered</param>
/// <param name="LastLegend">null when there is none</param>
/// <param name="Stamps">user stamps</param>
internal sealed record StandardsCaptureInput(
    IReadOnlyDictionary<string, JsonObject> ToolDefaults,
    IReadOnlyList<(string Name, string Colour)> HotColours,
    IReadOnlyList<string> Subjects,
    IReadOnlyList<string> Statuses,
    JsonObject? DefaultScale,
    string DepthUnit,
    string AuthorRule,
    JsonObject? LastHeaderSpec,
    JsonObject? LastLegend,
    IReadOnlyList<JsonObject> Stamps);
