/*
 * Checks the text the shortcut sheet's key box records for a key with its modifier flags. The
 * recorded text is lower-case, with the modifiers first and joined to the key by "+". Pressing a
 * modifier on its own, or a key with no name, records nothing.
 */
namespace Allelin.Tests;

/// <summary>What the shortcut sheet's key box records for a key pressed.</summary>
public class KeyBoxTests
{
    [Fact]
    public void A_key_is_recorded_with_the_modifiers_held()
    {
        // The modifiers come out as ctrl, then shift, then the key, whatever order the flags are
        // combined in.
        Assert.Equal("ctrl+shift+d", KeyBox.Spec(Keys.D | Keys.Control | Keys.Shift)?.Spec);
        Assert.Equal("alt+f4", KeyBox.Spec(Keys.F4 | Keys.Alt)?.Spec);
        // OemQuestion is recorded as "/" even with Shift held, so the shift shows as a modifier
        // and not as a different character.
        Assert.Equal("ctrl+shift+/", KeyBox.Spec(Keys.OemQuestion | Keys.Control | Keys.Shift)?.Spec);
        Assert.Equal("ctrl+pageup", KeyBox.Spec(Keys.PageUp | Keys.Control)?.Spec);
        // Keys.D7 is the top-row 7, and it is recorded as the bare digit.
        Assert.Equal("ctrl+7", KeyBox.Spec(Keys.D7 | Keys.Control)?.Spec);
    }

    [Fact]
    public void Modifiers_alone_and_keys_without_a_name_record_nothing()
    {
        // A modifier key arrives together with its own flag, and that alone still records nothing.
        Assert.Null(KeyBox.Spec(Keys.ControlKey | Keys.Control));
        Assert.Null(KeyBox.Spec(Keys.ShiftKey | Keys.Shift | Keys.Control));
        Assert.Null(KeyBox.Spec(Keys.Menu | Keys.Alt));
        // The Windows keys and media keys have no name here, so they record nothing.
        Assert.Null(KeyBox.Spec(Keys.LWin));
        Assert.Null(KeyBox.Spec(Keys.VolumeUp));
    }
}
