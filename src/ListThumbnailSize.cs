namespace Allelin;

/// <summary>How big the Sheets list draws its thumbnails, smallest first.</summary>
internal enum ListThumbnailSize
{
    Small,
    Medium,
    Large,
}
