using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CardScanSeller.Converters;

/// <summary>One coloured chip of a card's status row (CardStatusChipsConverter).</summary>
public class StatusChip
{
    public string Text { get; set; } = "";
    public Brush Background { get; set; } = Brushes.Transparent;
    public Brush Foreground { get; set; } = Brushes.Black;
    public Brush? BorderBrush { get; set; }
    public Thickness BorderThickness { get; set; }
    public string? ToolTip { get; set; }
    public Effect? Effect { get; set; }
    public FontFamily? Font { get; set; }
}
