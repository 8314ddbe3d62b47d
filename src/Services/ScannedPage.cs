using System.Drawing;

namespace CardScanSeller.Services;

/// <summary>One scanned sheet: its full-resolution image plus the raw feeder filename it came
/// from (TWAIN RemoteFileName, e.g. "20220426-2225170.jpg"). The filename is the only stable
/// way to pair a card's front to its back across a two-sided scan — the scanner's plain scan
/// number resets to 1 whenever it's cleared, so it can't be trusted as a pair key.</summary>
public class ScannedPage
{
    /// <summary>
    /// Never disposed here; whoever holds the page owns the bitmap.
    /// </summary>
    public Bitmap Image { get; init; }
    /// <summary>
    /// Pair key for front and back; compare it as given, not the scan number.
    /// </summary>
    public string SourceName { get; init; }
}
