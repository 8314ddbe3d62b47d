using System;
using OpenCvSharp;
using System.Windows.Media;

namespace CardScanSeller.ViewModels;

/// <summary>Queue thumbnail entry.</summary>
public class ScanThumb
{
    public string FilePath { get; init; } = "";
    /// <summary>The original loaded scan (e.g. a multi-card page), for re-detecting/re-cropping this slot.</summary>
    public string PageFilePath { get; init; } = "";
    /// <summary>This card's quad corners in the original page coordinates, so its crop can be edited.</summary>
    public Point2f[] Corners { get; init; } = Array.Empty<Point2f>();
    /// <summary>
    /// Null when no thumbnail image was produced for this entry.
    /// </summary>
    public ImageSource? Thumb { get; init; }
    // Display order + (for multi-card pages) grid position.
    public int Order { get; set; }
    public int Row { get; init; }
    public int Col { get; init; }
    /// <summary>1-based display number.</summary>
    public int Number => Order + 1;
    /// <summary>"#N" label for the thumbnail badge.</summary>
    public string Label => $"#{Order + 1}";
    /// <summary>True when this crop still has its source page + corners, so it can be re-cropped.</summary>
    public bool CanEditCrop => !string.IsNullOrEmpty(PageFilePath) && Corners.Length == 4;
    /// <summary>True when this crop should be reviewed.</summary>
    public bool NeedsReview { get; init; }
}

/// <summary>Lineup entry for the front/back pairing panel.</summary>
public class PairedResult
{
    public string Title { get; init; } = "";
    public ImageSource? Front { get; init; }
    public ImageSource? Back { get; init; }
    /// <summary>Original file paths of the source scans.</summary>
    public string? FrontPath { get; init; }
    public string? BackPath { get; init; }
    /// <summary>DB id of the saved card.</summary>
    public int CardId { get; init; }
}
