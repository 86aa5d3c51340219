/*
 * Two result records: an upload's outcome with its origin and optional reason, and a folder set's
 * file counts with a cancel flag.
 */
using System.Buffers;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace Allelin;

internal sealed record CloudUploadResult(
    CloudUploadOutcome Outcome,
    CloudOrigin Origin,
    string Reason = "");

internal sealed record CloudSetResult(
    string? Folder,
    int Files,
    int Downloaded,
    bool Cancelled);
