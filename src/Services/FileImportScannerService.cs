using System.Drawing;
using CardScanSeller.Localization;

namespace CardScanSeller.Services;

/// <summary>No scanner: "acquiring" asks for image files and returns them as pages.</summary>
public class FileImportScannerService : IScannerService
{
    public bool IsHardwareAvailable => false;
    public string BackendName => "File import";
    public IReadOnlyList<string> GetSourceNames() => Array.Empty<string>();
    public string? SelectSource() => null;

    public Task<IReadOnlyList<ScannedPage>> AcquireAsync(string? sourceName = null, bool showUi = false, bool duplex = false)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = Loc.Instance["Dlg_ImageFilter"]
        };
        if (dlg.ShowDialog() != true) return Task.FromResult<IReadOnlyList<ScannedPage>>(Array.Empty<ScannedPage>());
        // The files of one import are one feed, so a two-sided import pairs them two by two in the order chosen.
        return Task.FromResult<IReadOnlyList<ScannedPage>>(dlg.FileNames
            .Select(f => new ScannedPage { Image = new Bitmap(f), SourceName = BackendName }).ToList());
    }
}
