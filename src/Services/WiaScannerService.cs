/*
 * Drives the Windows Image Acquisition COM objects by ProgID through dynamic calls, so nothing is
 * referenced at compile time. Scanners lists the devices of the scanner type from a fresh
 * DeviceManager, and GetSourceNames and IsHardwareAvailable are built on it. AcquireAsync connects
 * to the named device, or else the first one, sets resolution and colour on the device's first
 * item, transfers one JPEG and returns it as a single page. COM failures end in an empty list or
 * null, and acquisition errors are written to ScanLog.
 */
using System.Drawing;

namespace CardScanSeller.Services;

/// <summary>WIA 2.0 backend through COM late binding ("WIA.DeviceManager"); reports no hardware
/// when WIA is absent or no scanner is attached.</summary>
public class WiaScannerService : IScannerService
{
    private const int ScannerDeviceType = 1;
    private const string JpegFormat = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    private readonly ScannerOptions _opt;

    public WiaScannerService(ScannerOptions opt) => _opt = opt;

    /// <summary>
    /// This runs a full device enumeration on every read, so each check is a COM round trip.
    /// </summary>
    public bool IsHardwareAvailable => GetSourceNames().Count > 0;
    public string BackendName => "WIA";

    /// <summary>
    /// The result is null when the ProgID is not registered, so a machine without WIA shows no
    /// scanners instead of throwing.
    /// </summary>
    private static dynamic? Create(string progId)
    {
        var t = Type.GetTypeFromProgID(progId);
        return t == null ? null : Activator.CreateInstance(t);
    }

    /// <summary>
    /// This is a lazy iterator: nothing is created until a caller enumerates it, so COM exceptions
    /// come up in the caller's try block.
    /// </summary>
    private static IEnumerable<dynamic> Scanners()
    {
        var mgr = Create("WIA.DeviceManager");
        if (mgr == null) yield break;
        foreach (dynamic info in mgr.DeviceInfos)
            if ((int)info.Type == ScannerDeviceType) yield return info;
    }

    private static string NameOf(dynamic info) => (string)info.Properties["Name"].Value;

    public IReadOnlyList<string> GetSourceNames()
    {
        try { return Scanners().Select(i => (string)NameOf(i)).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    public string? SelectSource()
    {
        try
        {
            var dlg = Create("WIA.CommonDialog");
            // If the CommonDialog ProgID cannot be created, dlg is null, and so are dev and the
            // result.
            dynamic? dev = dlg?.ShowSelectDevice(ScannerDeviceType, false, false);
            return dev == null ? null : (string)dev.Properties["Name"].Value;
        }
        catch { return null; }
    }

    public Task<IReadOnlyList<ScannedPage>> AcquireAsync(string? sourceName = null, bool showUi = false, bool duplex = false)
    {
        var pages = new List<ScannedPage>();
        try
        {
            var all = Scanners().ToList();
            // A null or unknown sourceName falls back to the first scanner.
            var info = all.FirstOrDefault(i => NameOf(i) == sourceName) ?? all.FirstOrDefault();
            if (info == null) return Task.FromResult<IReadOnlyList<ScannedPage>>(pages);
            dynamic device = info.Connect();
            // COM collections are 1-based, so index 1 is the device's first item.
            dynamic item = device.Items[1];
            var dpi = _opt.Dpi > 0 ? _opt.Dpi : 300;
            SetProperty(item, "6147", dpi);                  // horizontal resolution
            SetProperty(item, "6148", dpi);                  // vertical resolution
            SetProperty(item, "6146", _opt.Color ? 1 : 2);   // colour intent: colour / greyscale
            // Only one image is transferred per call, so duplex is ignored here.
            dynamic image = showUi ? Create("WIA.CommonDialog")!.ShowTransfer(item, JpegFormat, false) : item.Transfer(JpegFormat);
            byte[] bytes = (byte[])image.FileData.BinaryData;
            using var ms = new MemoryStream(bytes);
            using var bmp = new Bitmap(ms);
            // The decoded bitmap is copied because a Bitmap read from a stream needs that stream
            // for its whole life. The copy lets ms be disposed. The timestamp name differs for
            // acquisitions made a millisecond or more apart.
            pages.Add(new ScannedPage { Image = new Bitmap(bmp), SourceName = $"wia-{DateTime.Now:yyyyMMdd-HHmmssfff}.jpg" });
        }
        catch (Exception ex) { ScanLog.Write("WIA acquire failed: " + ex.Message); }
        return Task.FromResult<IReadOnlyList<ScannedPage>>(pages);
    }

    /// <summary>
    /// Failures are swallowed, so a device that lacks the property or rejects the value scans with
    /// its own setting.
    /// </summary>
    private static void SetProperty(dynamic item, string id, int value)
    {
        try { item.Properties[id].Value = value; } catch { }
    }
}
