namespace Allelin;

/// <summary>An item of the Forms menu, in the menu's order: each stands for one form function of the drawing view.</summary>
internal enum FormItem
{
    Highlight,
    Clear,
    Flatten,
    Export,
    Import,
}
