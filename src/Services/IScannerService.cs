namespace CardScanSeller.Services;

/// <summary>A scanner backend (TWAIN, WIA or file import), chosen by ScannerFactory.</summary>
public interface IScannerService
{
    bool IsHardwareAvailable { get; }
    string BackendName { get; }
    IReadOnlyList<string> GetSourceNames();
    /// <summary>Shows the backend's source chooser; the chosen name, or null.</summary>
    string? SelectSource();
    Task<IReadOnlyList<ScannedPage>> AcquireAsync(string? sourceName = null, bool showUi = false, bool duplex = false);
}
