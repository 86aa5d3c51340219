// Replaces members of numbers, strings, times and tasks that came after .NET Framework 4.8
// (double.IsFinite, double.Parse of a span, string.Create with a format provider, string.Replace with a comparison,
// Environment.TickCount64, DateTime/DateTimeOffset.UnixEpoch, Array.MaxLength,
// GC.GetGCMemoryInfo, Task.IsCompletedSuccessfully) and that Polyfill does not give.
using System.Globalization;
using System.Text;

namespace System;

public static class ValueMembers
{
    extension(double)
    {
        /// <summary>Whether the value is neither infinite nor NaN.</summary>
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);

        /// <summary>The number the characters spell, read as the style and format say.</summary>
        public static double Parse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider? provider) => double.Parse(s.ToString(), style, provider);
    }

    extension(string)
    {
        /// <summary>The interpolated text, its holes formatted with the provider.</summary>
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }

    extension(string s)
    {
        /// <summary>Every occurrence of the old text, compared as the comparison says, replaced by the new.</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            if (oldValue.Length == 0) throw new ArgumentException("The text to replace is empty.", nameof(oldValue));
            var result = new StringBuilder(s.Length);
            int start = 0, hit;
            while ((hit = s.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(s, start, hit - start).Append(newValue);
                start = hit + oldValue.Length;
            }
            return result.Append(s, start, s.Length - start).ToString();
        }
    }

    extension(Environment)
    {
        /// <summary>Milliseconds since the system started, without wrapping.</summary>
        public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
    }

    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

}

public static class DateTimeOffsetMembers
{
    extension(DateTimeOffset)
    {
        public static DateTimeOffset UnixEpoch => new(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }

    extension(Array)
    {
        /// <summary>The most elements an array may hold.</summary>
        public static int MaxLength => 0x7FFFFFC7;
    }

    extension(GC)
    {
        /// <summary>What the collector knows of the machine's memory.</summary>
        public static GCMemoryInfo GetGCMemoryInfo() => new(GCMemoryInfo.PhysicalMemory(), GC.GetTotalMemory(false));
    }

    extension(Threading.Tasks.Task task)
    {
        /// <summary>Whether the task ran to completion, without fault or cancellation.</summary>
        public bool IsCompletedSuccessfully => task.Status == Threading.Tasks.TaskStatus.RanToCompletion;
    }
}

/// <summary>The machine's memory and the managed heap's size, in bytes.</summary>
public readonly struct GCMemoryInfo(long totalAvailableMemoryBytes, long heapSizeBytes)
{
    public long TotalAvailableMemoryBytes { get; } = totalAvailableMemoryBytes;
    public long HeapSizeBytes { get; } = heapSizeBytes;

    /// <summary>The physical memory: /proc/meminfo's MemTotal where there is one, else what the process may address.</summary>
    internal static long PhysicalMemory()
    {
        try
        {
            foreach (var line in IO.File.ReadLines("/proc/meminfo"))
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    return long.Parse(line.Substring(9).Trim().Split(' ')[0], CultureInfo.InvariantCulture) * 1024;
        }
        catch (Exception e) when (e is IO.IOException or UnauthorizedAccessException or FormatException) { }
        return Environment.Is64BitProcess ? long.MaxValue : uint.MaxValue;
    }
}
