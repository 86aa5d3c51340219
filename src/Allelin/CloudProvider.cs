namespace Allelin;

/// <summary>The cloud services a drawing can be opened from and saved to.</summary>
internal enum CloudProvider
{
    Acc,
    Procore,
    Dropbox,
    Box,
    OneDrive,
    GoogleDrive,
}
