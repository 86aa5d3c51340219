namespace Allelin;

/// <summary>How the link dialog was left: closed without a link, to pick a region or a view on a sheet, or saved.</summary>
internal enum LinkDialogResult
{
    Cancel,
    PickRegion,
    PickView,
    Save,
}
