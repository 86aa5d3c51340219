namespace Allelin;

/// <summary>The page tools' rows: File ▸ Split Document…, Export ▸ Sheets as Images…, Sheets ▸ Insert Blank
/// Page… and Insert Image Pages…, and Document ▸ Crop Pages…, Draw Crop Box, Resize Pages… and Apply Stamp to
/// Every Sheet….</summary>
internal enum PageToolsItem
{
    SplitDocument,
    ExportImages,
    InsertBlankPage,
    InsertImagePages,
    CropPages,
    DrawCropBox,
    ResizePages,
    StampAll,
}
