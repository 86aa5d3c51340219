namespace Allelin.Tests;

/// <summary>The words a screen reader is given, and the keys a tip's brackets hold.</summary>
public class AccessibleTextTests
{
    [Theory]
    [InlineData("Ctrl+0")]
    [InlineData("Ctrl+/")]
    [InlineData("Ctrl++")]
    [InlineData("Ctrl+Alt+I")]
    [InlineData("Shift+Alt+L")]
    [InlineData("Alt+Up")]
    [InlineData("T")]
    [InlineData("F5")]
    [InlineData("Page Up")]
    [InlineData("Ctrl+Y / Ctrl+Shift+Z")]
    public void Keys_as_the_program_writes_them_are_keys(string text)
    {
        Assert.True(AccessibleText.LooksLikeKeys(text));
    }

    [Theory]
    [InlineData("")]
    [InlineData("optional")]
    [InlineData("PDF")]
    [InlineData("s")]
    [InlineData("…")]
    [InlineData("1:12, 8 %, 4.5°")]
    [InlineData("Shift snaps to 15°")]
    [InlineData("Ctrl+Alt+Shift+letter")]
    public void Words_in_brackets_are_not_keys(string text)
    {
        Assert.False(AccessibleText.LooksLikeKeys(text));
    }

    [Fact]
    public void A_button_names_its_keys_as_its_tip_does_so_a_shortcut_change_retips_it()
    {
        var name = AccessibleText.Button("Fit Page", "Ctrl+0");
        Assert.Equal("Fit Page (Ctrl+0)", name);
        Assert.True(AccessibleText.LooksLikeKeys(name["Fit Page (".Length..^1]));
        Assert.Equal("Fit Page", AccessibleText.Button("Fit Page", ""));
    }

    [Fact]
    public void A_tool_states_its_key_after_its_title()
    {
        var text = new ToolInfo("text", "Text", "&Text Box", ToolGroup.Markup, "T", false, "T");
        Assert.Equal("Text Box tool. Shortcut T.", AccessibleText.Tool(text));
        Assert.Equal("Group tool", AccessibleText.Tool(text with { MenuText = "&Group", Key = "" }));
    }

    [Fact]
    public void The_audit_summary_counts_the_unlabeled_by_role_most_first()
    {
        var roles = new Dictionary<string, int> { ["ComboBox"] = 1, ["PushButton"] = 2 };
        Assert.Equal("[ax] 212 elements, 209 named, 3 unlabeled (PushButton 2, ComboBox 1)",
            AccessibleText.AuditSummary(212, 209, roles));
        Assert.Equal("[ax] 1 element, all named", AccessibleText.AuditSummary(1, 1, new Dictionary<string, int>()));
        Assert.Equal("[ax] no elements", AccessibleText.AuditSummary(0, 0, new Dictionary<string, int>()));
    }
}
