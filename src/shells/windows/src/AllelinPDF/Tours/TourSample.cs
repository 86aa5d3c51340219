using System.IO;

namespace Allelin;

/// Finds the sample sheet the tour is taught on, installing it into the user's
/// Documents folder if that is where it would have to live. Pure file logic, so it is
/// tested by the project itself; the WebView wiring around it is not.
internal static class TourSample
{
    /// Null when no sample can be found, in which case the caller offers to open one.
    public static string? Path()
    {
        try
        {
            var root = SampleSet.BundledRoot(AppContext.BaseDirectory);
            if (root == null) return null; // a build with no sample to find
            var dest = SampleSet.Destination(SampleSet.DocumentsFolder(),
                Environment.GetEnvironmentVariable("ALLELIN_SAMPLES_DEST"));
            var drawing = SampleSet.InstallDrawing(root, dest);
            return File.Exists(drawing) ? drawing : null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return null; }
    }
}
