using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Allelin;

/// <summary>Where the trial stands: not begun, running, or done.</summary>
/// <remarks>Works in whole days, left until the trial ends.</remarks>
readonly record struct TrialStatus(TrialPhase Phase, int DaysLeft)
{
    /// <summary>Nothing recorded yet – the trial begins with the first look.</summary>
    public static readonly TrialStatus NotStarted = new(TrialPhase.NotStarted, 0);

    public static readonly TrialStatus Expired = new(TrialPhase.Expired, 0);

    /// <summary>The band at the bottom of the window.</summary>
    public string Label => DaysLeft == 1 ? "Trial · 1 day left" : $"Trial · {DaysLeft} days left";
}

/// <summary>When the trial starts, and what that says today.</summary>
static class TrialClock
{
    /// <summary>A fortnight.</summary>
    public const int Days = 14;

    /// <param name="start">When the trial began, or null before that.</param>
    public static TrialStatus Status(DateTimeOffset? start, DateTimeOffset now)
    {
        if (start is not { } t)
        {
            return TrialStatus.NotStarted;
        }
        if (now < t)
        {
            // Clock set backwards.
            return TrialStatus.Expired;
        }
        var left = t.AddDays(Days) - now;
        if (left <= TimeSpan.Zero)
        {
            return TrialStatus.Expired;
        }
        // Part of a day counts as a whole one: never say a trial's over while
        // it's minutes from ending.
        return new TrialStatus(TrialPhase.Active, (int)Math.Ceiling(left.TotalDays));
    }

    /// <summary>The registry's rendering: round-trip form, always UTC.</summary>
    public static string Format(DateTimeOffset start)
        => start.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <remarks>
    /// What was handed in: anything <see cref="DateTimeOffset"/> reads, local
    /// time or not. The round-trip form is what we write ourselves, but anyone
    /// setting a value by hand won't, and a decent shape they typed in shouldn't
    /// expire the trial any more than one we wrote.
    /// </remarks>
    public static DateTimeOffset? Parse(string? text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var t) ? t : null;
}

/// <summary>
/// The trial's start, recorded where uninstalling the app won't remove it, and
/// where everywhere that wants it can read the same thing.
/// </summary>
/// <remarks>
/// <para>
/// The constructor's arguments are the stores consulted, in order: each
/// keeps the create/write failure to itself and falls on to the next.
/// </para>
/// <para>
/// The resolution is the earliest date an attempt can report, not a majority:
/// the one that just recorded today can't outvote the held records, and two
/// that agree can't be outvoted by someone wanting the clock back, and where
/// they differ the earlier finishes the job.
/// </para>
/// </remarks>
sealed class TrialStore
{
    private readonly ITrialRecord[] _records;

    /// <summary>A start this launch couldn't record, counted from until one is found.</summary>
    private DateTimeOffset? _unsaved;

    public TrialStore(params ITrialRecord[] records) => _records = records;

    /// <summary>Whether this launch recorded the trial's start.</summary>
    public bool StartedNow { get; private set; }

    /// <summary>The trial as it stands on a launch, starting it if there's a need.</summary>
    /// <remarks>
    /// Licensed copies don't record a start – unlicensed-only semantics – but
    /// whatever recorded an old date last time is still read.
    /// </remarks>
    public TrialStatus AtLaunch(DateTimeOffset now, bool hasLicense)
    {
        var start = Load();
        if (start is null && !hasLicense)
        {
            StartedNow = true;
            try
            {
                start = Start(now);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or System.Security.SecurityException
                or System.Security.Cryptography.CryptographicException)
            {
                // Counted from this launch, and kept for later loads to fall back on.
                start = now;
                _unsaved = start;
            }
        }
        return TrialClock.Status(start, now);
    }

    /// <summary>The recorded start, or none: none found – then not yet started.</summary>
    /// <remarks>
    /// A start a launch read without being able to write it down is counted
    /// against until one is found.
    /// </remarks>
    public DateTimeOffset? Load()
    {
        // Earliest kept, and anything that lost an earlier date -- an uninstall,
        // or someone writing a later one in -- has it written back here.
        var reads = _records.Select(r => r.Read()).ToList();
        var earliest = reads.OfType<DateTimeOffset>().Select(d => (DateTimeOffset?)d).Min();
        if (earliest is { } first)
        {
            for (int i = 0; i < _records.Length; i++)
            {
                if (reads[i] != first)
                {
                    try
                    {
                        _records[i].Write(first);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException
                        or System.Security.SecurityException
                        or System.Security.Cryptography.CryptographicException)
                    {
                        // Read-only, denied: that record is no worse off for it,
                        // and the rest have already agreed.
                    }
                }
            }
        }
        return earliest ?? _unsaved;
    }

    /// <summary>Records the start if there isn't one yet, and says what it is either way.</summary>
    /// <remarks>
    /// Fails with the last failure (or why no record was found at all) when
    /// nothing could be recorded – better said than limping along unlicensed.
    /// </remarks>
    /// <exception cref="UnauthorizedAccessException"/>
    /// <exception cref="System.Security.SecurityException"/>
    /// <exception cref="System.Security.Cryptography.CryptographicException"/>
    /// <exception cref="IOException"/>
    public DateTimeOffset Start(DateTimeOffset now)
    {
        if (Load() is { } existing)
        {
            return existing;
        }
        Exception? last = null;
        var wrote = false;
        foreach (var r in _records)
        {
            try
            {
                r.Write(now);
                wrote = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or System.Security.SecurityException
                or System.Security.Cryptography.CryptographicException)
            {
                last = e;
            }
        }
        // Nothing recorded is the trial not being able to protect itself,
        // said rather than quietly never expiring.
        return wrote ? now : throw last ?? new IOException("The trial couldn't be recorded.");
    }
}
