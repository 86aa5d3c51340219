using System.Text.Json;
using System.Windows.Forms;
using PostHog;

namespace Allelin;

/// <summary>
/// A file in the sets list: its path, the label shown for it, and the folder
/// it came from.
/// </summary>
internal sealed record SetFile(string Path, string Label, string Folder);

/// <summary>
/// A current file and the newer one paired with it.
/// </summary>
internal sealed record SlipPair(string Current, string Newer);
