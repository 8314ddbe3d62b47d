/*
 * Builds a four-level tree of cards for display under one expanded root: category, then fridge,
 * shelf and row parsed from each card's box location. Each card goes into the Cards list of every
 * node on its path, so each header's count covers its whole subtree. Nodes are created on first
 * use and reused by name.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CardScanSeller.Models;

namespace CardScanSeller.ViewModels;

public class LocationNode
{
    public string Name { get; init; } = "";
    public ObservableCollection<LocationNode> Children { get; } = new();
    public List<Card> Cards { get; } = new();
    public bool IsExpanded { get; set; }
    public string Header => $"{Name} ({Cards.Count})";

    public static LocationNode Build(IEnumerable<Card> all)
    {
        var root = new LocationNode { Name = "ALL", IsExpanded = true };
        foreach (var c in all)
        {
            root.Cards.Add(c);
            var (fridge, shelf, shelfRow) = Parse(c.BoxLocation);
            var cat = string.IsNullOrWhiteSpace(c.Category) ? "Uncategorised" : c.Category;

            // Category nodes start expanded, and deeper levels start collapsed.
            var catNode = Child(root, cat, expanded: true);
            catNode.Cards.Add(c);
            var fridgeNode = Child(catNode, fridge);
            fridgeNode.Cards.Add(c);
            var shelfNode = Child(fridgeNode, shelf);
            shelfNode.Cards.Add(c);
            Child(shelfNode, shelfRow).Cards.Add(c);
        }
        return root;
    }

    private static LocationNode Child(LocationNode parent, string name, bool expanded = false)
    {
        // Exact-name search keeps one node per distinct name at each level, in first-seen order.
        var existing = parent.Children.FirstOrDefault(c => c.Name == name);
        if (existing is not null) return existing;
        var node = new LocationNode { Name = name, IsExpanded = expanded };
        parent.Children.Add(node);
        return node;
    }

    public static (string Fridge, string Shelf, string Row) Parse(string? location)
    {
        if (string.IsNullOrWhiteSpace(location)) return ("(unfiled)", "—", "—");
        var parts = location.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // For example, "Fridge 2 B 3" gives fridge "Fridge 2", shelf "B" and row "3". A single
        // word becomes the fridge whole, with shelf and row "—". Words past the fourth are
        // dropped.
        var fridge = parts.Length >= 2 ? $"{parts[0]} {parts[1]}" : location;
        var shelf = parts.Length >= 3 ? parts[2] : "—";
        var row = parts.Length >= 4 ? parts[3] : "—";
        return (fridge, shelf, row);
    }
}
