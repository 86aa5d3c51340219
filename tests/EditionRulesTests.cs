/*
 * Checks EditionRules against the Command enum: fixed authoring commands must be refused and
 * marked pro-only without a licence, fixed viewing commands must stay allowed, every enum value
 * must pass with a licence, and unlicensed context menus may offer only allowed commands.
 */
namespace Allelin.Tests;

/// <summary>Which commands a window without a licence may run: it views, searches and prints; it doesn't author.</summary>
public class EditionRulesTests
{
    [Fact]
    public void Without_a_licence_the_authoring_commands_are_refused()
    {
        Command[] authoring = [Command.Save, Command.SaveAs, Command.Delete, Command.Paste, Command.Calibrate,
            Command.FlattenAll, Command.SlipSheetSet, Command.SyncJoin, Command.Redaction];
        Assert.All(authoring, c => Assert.False(EditionRules.Allowed(c, pro: false)));
        Assert.All(authoring, c => Assert.True(EditionRules.IsProOnly(c)));
    }

    [Fact]
    public void Without_a_licence_viewing_and_copying_stay()
    {
        Command[] viewing = [Command.ZoomIn, Command.FitPage, Command.FitWidth, Command.ShowProperties,
            Command.FollowLink, Command.Copy, Command.SelectAll, Command.ExportCopy, Command.SyncForget];
        Assert.All(viewing, c => Assert.True(EditionRules.Allowed(c, pro: false)));
    }

    [Fact]
    public void A_licence_allows_every_command()
    {
        // Enum.GetValues covers every Command, so a newly added value is tested with no edit here.
        Assert.All(Enum.GetValues(typeof(Command)).Cast<Command>(), c => Assert.True(EditionRules.Allowed(c, pro: true)));
    }

    [Fact]
    public void Without_a_licence_the_context_menus_offer_only_what_it_may_run()
    {
        // Both values of the second argument are gathered, and OfType keeps only Command entries
        // from the menus.
        var menus = EditionRules.ContextMenu(false, true).Concat(EditionRules.ContextMenu(false, false))
            .Concat(EditionRules.LinkContextMenu(false)).OfType<Command>().ToList();
        // Without this, Assert.All would pass vacuously on an empty list.
        Assert.NotEmpty(menus);
        Assert.All(menus, c => Assert.True(EditionRules.Allowed(c, pro: false)));
        // With true as the first argument the menu does offer Delete, so the filter depends on
        // that flag.
        Assert.Contains(Command.Delete, EditionRules.ContextMenu(true, true));
        Assert.DoesNotContain(Command.RemoveLink, EditionRules.LinkContextMenu(false));
    }
}
