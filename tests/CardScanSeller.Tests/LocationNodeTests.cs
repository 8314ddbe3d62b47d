/*
 * Tests LocationNode. Parse splits a free-text box location into fridge, shelf and row. Build
 * groups cards into a tree of category, fridge, shelf and row, and each header shows the card
 * count of its whole subtree.
 */
using CardScanSeller.ViewModels;

namespace CardScanSeller.Tests;

public class LocationNodeTests
{
    [Theory]
    [InlineData(null, "(unfiled)", "—", "—")]
    [InlineData("  ", "(unfiled)", "—", "—")]
    [InlineData("Binder", "Binder", "—", "—")]
    [InlineData("Fridge  2 A", "Fridge 2", "A", "—")]
    [InlineData("Fridge 2 A 3 extra", "Fridge 2", "A", "3")]
    public void ParseSplitsFridgeShelfRow(string? location, string fridge, string shelf, string row) =>
        Assert.Equal((fridge, shelf, row), LocationNode.Parse(location));

    [Fact]
    public void BuildNestsCategoryFridgeShelfRowWithSubtreeCounts()
    {
        var cards = new[]
        {
            new Card { Category = "Baseball", BoxLocation = "Fridge 1 A 1" },
            new Card { Category = "Baseball", BoxLocation = "Fridge 1 A 2" },
            new Card { Category = "Baseball", BoxLocation = "Fridge 1 B 1" },
            new Card { Category = "", BoxLocation = "" },
        };
        var root = LocationNode.Build(cards);
        Assert.Equal("ALL (4)", root.Header);
        // An empty category is grouped under "Uncategorised". Children keep first-seen order: A
        // before B, and row 1 before row 2.
        Assert.Equal(new[] { "Baseball (3)", "Uncategorised (1)" }, root.Children.Select(n => n.Header));
        var fridge = Assert.Single(root.Children[0].Children);
        Assert.Equal("Fridge 1 (3)", fridge.Header);
        Assert.Equal(new[] { "A (2)", "B (1)" }, fridge.Children.Select(n => n.Header));
        Assert.Equal(new[] { "1 (1)", "2 (1)" }, fridge.Children[0].Children.Select(n => n.Header));
        // The leaf row node holds the card object itself, not a copy.
        Assert.Same(cards[1], fridge.Children[0].Children[1].Cards.Single());
        // An empty location files the card under an "(unfiled)" fridge node.
        Assert.Equal("(unfiled)", root.Children[1].Children.Single().Name);
    }
}
