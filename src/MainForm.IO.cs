using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;
using Timer = System.Windows.Forms.Timer;

namespace Allelin;

/// <summary>
/// The adaptive shell around the measuring engine.
/// </summary>
internal sealed partial class MainForm : Form

{
}
