using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Allelin
{
    /// <summary>
    /// The saved pairs that put a document in a second pane as it opens.
    /// </summary>
    internal static class SessionSplits
    {
        /// <summary>How often a restore asks again, and how many times it asks.</summary>
        public const int RetryMilliseconds = 500;
        public  const int Retries          = 40;

        /// <summary>
        /// The pair whose front file is <paramref name="path"/>, taken out of
        /// <paramref name="pending"/>. Null when there is none.
        /// </summary>
        public static AppSettings.SessionSplit Take(List<AppSettings.SessionSplit> pending, string path)
        {
            if (path is null) return null;
            int at = pending.FindIndex(p => AppSettings.SamePath(p.Front, path));
            if (at < 0) return null;
            var pair = pending[at];
            pending.RemoveAt(at);
            return pair;
        }

        /// <summary>
        /// The pair to remember for two shown documents, or null when either file or the
        /// orientation is missing.
        /// </summary>
        public static AppSettings.SessionSplit Make(
            string front, string second, SplitOrientation? orientation) =>
            front is not null && second is not null && orientation.HasValue
                ? new AppSettings.SessionSplit { Front = front, Second = second, Orientation = SplitSetting.Key(orientation.Value) }
                : null;

        /// <summary>For the restore log: file names only.</summary>
        public static string Describe(AppSettings.SessionSplit s) =>
            string.Format(CultureInfo.InvariantCulture, "{0} | {1} ({2})",
                          Path.GetFileName(s.Front), Path.GetFileName(s.Second), s.Orientation);
    }
}
