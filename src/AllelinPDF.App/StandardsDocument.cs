/*
 * Immutable record grouping JSON column objects, a scale object, page numbers and a message.
 */
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed record StandardsDocumentPlan(
    List<JsonObject> Columns,
    int ColumnsAdded,
    JsonObject Scale,
    IReadOnlyList<int> Pages,
    string Message);
