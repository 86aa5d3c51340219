using System.Globalization;

namespace Allelin;

// One revision as the schedule lists it; Line joins its non-empty parts.
sealed record RevisionEntry(string Number, string Date, string Description, int Clouds = 0)
{
    public string Line => string.Join(" · ", new[] { Number, Date, Description }.Where(s => s.Length > 0));
}

// A revision number that the changes carry but the schedule does not list.
sealed record RevisionOrphan(string Number, int Clouds);

// One row of a revisions schedule.
sealed record RevisionRow(string Number, string Date, string Description, int Clouds, bool IsCurrent, bool IsOrphan)
{
    public string DescriptionText => IsOrphan ? "Not in the schedule" : Description;
    public string CurrentMark => IsCurrent && !IsOrphan ? "●" : "";
    public bool Editable => !IsOrphan;
    // The count with the given culture's thousands separators.
    public string CloudsText(CultureInfo culture) => Clouds.ToString("N0", culture);
}
