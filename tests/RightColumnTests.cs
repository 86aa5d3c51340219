/*
 * Checks RightColumnRules.Plan. Plan takes four flags, an order choice and optional layer
 * settings, and returns the sections stacked in the right column in order. Has tells whether a
 * section is in the column, and LayersUnder tells whether Layers sits under the others.
 */
namespace Allelin.Tests;

/// <summary>The right column's sections: which stack in the column and in what order.</summary>
public class RightColumnTests
{
    [Fact]
    public void The_sections_stack_in_the_chosen_order_with_layers_last()
    {
        // The order choice decides whether Properties or List comes first, and Layers is added
        // last when it is shown.
        Assert.Equal([ColumnSection.Properties, ColumnSection.List, ColumnSection.Layers],
            RightColumnRules.Plan(true, true, false, false, RightColumnRules.PropertiesFirst, layersShown: true).Order);
        // When layersShown is left out, no Layers section appears.
        Assert.Equal([ColumnSection.List, ColumnSection.Properties],
            RightColumnRules.Plan(true, true, false, false, RightColumnRules.ListFirst).Order);
    }

    [Fact]
    public void A_popped_out_section_leaves_the_column()
    {
        // With the fourth flag set, List leaves the column, Properties stands alone above Layers,
        // and Layers still sits underneath.
        var plan = RightColumnRules.Plan(true, true, false, true, RightColumnRules.ListFirst, layersShown: true, layersDetached: false);
        Assert.Equal([ColumnSection.Properties, ColumnSection.Layers], plan.Order);
        Assert.False(plan.Has(ColumnSection.List));
        Assert.True(plan.LayersUnder);
    }
}
