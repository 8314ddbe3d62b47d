/*
 * Picks a scanner backend in a fixed order: TWAIN if it reports hardware, then WIA, and otherwise
 * a file-import service. Any exception from building or probing a backend is swallowed, so the
 * next option is tried.
 */
namespace CardScanSeller.Services;

public static class ScannerFactory
{
    public static IScannerService Create()
    {
        try
        {
            var twain = new TwainScannerService(App.Settings?.Current?.Scanner);
            if (twain.IsHardwareAvailable)
            {
                ScanLog.Write("factory: TWAIN selected (sources: " + string.Join(" | ", twain.GetSourceNames()) + ")");
                return twain;
            }
            // A TWAIN service that found no hardware is disposed before WIA is probed.
            twain.Dispose();
        }
        catch { }

        try
        {
            var wia = new WiaScannerService(App.Settings?.Current?.Scanner ?? new CardScanSeller.Models.ScannerOptions());
            if (wia.IsHardwareAvailable)
            {
                ScanLog.Write("factory: WIA selected (sources: " + string.Join(" | ", wia.GetSourceNames()) + ")");
                return wia;
            }
        }
        catch { }

        ScanLog.Write("factory: no hardware — file-import fallback");
        return new FileImportScannerService();
    }
}
