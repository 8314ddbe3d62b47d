using System.Drawing;
using System.Drawing.Imaging;
using NTwain;
using NTwain.Data;

namespace CardScanSeller.Services;

/// <summary>
/// TWAIN Data-Source-Manager backend — the vendor-neutral path to a flatbed or feeder.
/// Any TWAIN scanner on the machine shows up; we never name a vendor.
/// Delivers full frames via native transfer (one full-resolution side per acquisition unless
/// duplex is requested).
/// </summary>
public class TwainScannerService : IScannerService, IDisposable
{
    private readonly TwainSession? _session;
    private readonly bool _opened;
    private readonly bool _hasSources;
    private readonly ScannerOptions _opt;

    public TwainScannerService(ScannerOptions? opt = null)
    {
        _opt = opt ?? new ScannerOptions();
        try
        {
            // App identity for the source-manager session, taken from this assembly.
            var identity = TWIdentity.CreateFromAssembly(DataGroups.Image, System.Reflection.Assembly.GetExecutingAssembly());
            _session = new TwainSession(identity);
            var rc = _session.Open();
            // Any non-Success result from Open leaves the service inert. The constructor never
            // throws.
            _opened = rc == ReturnCode.Success;
            // Sources are enumerated once here. A scanner attached later does not change
            // IsHardwareAvailable for this instance.
            _hasSources = _opened && _session.GetSources().Any();
        }
        catch { _opened = false; _hasSources = false; }
    }

    public bool IsHardwareAvailable => _opened && _hasSources;
    public string BackendName => "TWAIN";

    /// <summary>Source names the session sees (for the diag/settings page).</summary>
    public IReadOnlyList<string> GetSourceNames()
    {
        if (_session == null || !_opened) return Array.Empty<string>();
        try { return _session.GetSources().Select(s => s.Name).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Show the OS source chooser (blocks); returns the chosen source name, or null on cancel.
    /// Must run on the STA UI thread — same constraint as WIA.</summary>
    public string? SelectSource()
    {
        if (_session == null || !_opened) return null;
        try { return _session.ShowSourceSelector()?.Name; }
        catch { return null; }
    }

    public Task<IReadOnlyList<ScannedPage>> AcquireAsync(string? sourceName = null, bool showUi = false, bool duplex = false)
    {
        // When the session never opened, this returns an empty list instead of throwing.
        if (_session == null || !_opened) return Task.FromResult<IReadOnlyList<ScannedPage>>(Array.Empty<ScannedPage>());

        // HWND for the modal-enable call (best-effort; null is acceptable for headless).
        IntPtr hwnd = IntPtr.Zero;
        try
        {
            var win = System.Windows.Application.Current?.MainWindow;
            // The handle is zero if the window has no HWND yet. Enable is then given a zero
            // handle.
            if (win != null) hwnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
        }
        catch { }

        var pages = new List<ScannedPage>();
        var tcs = new TaskCompletionSource<IReadOnlyList<ScannedPage>>();

        DataSource? src;
        try
        {
            var sources = _session.GetSources().ToList();
            src = string.IsNullOrWhiteSpace(sourceName)
                ? sources.FirstOrDefault()
                : sources.FirstOrDefault(s => s.Name == sourceName) ?? sources.FirstOrDefault();
        }
        catch (Exception ex) { tcs.SetException(ex); return tcs.Task; }

        if (src == null) return Task.FromResult<IReadOnlyList<ScannedPage>>(Array.Empty<ScannedPage>());

        void OnTransferred(object? s, DataTransferredEventArgs e)
        {
            try
            {
                // In single mode, pages after the first are dropped even when the source ignored
                // the transfer cap.
                if (!duplex && pages.Count >= 1) { ScanLog.Write("TWAIN: extra page IGNORED (single mode)"); return; }
                using var stream = e.GetNativeImageStream();
                if (stream == null) return;
                // GDI+ can decode lazily from its stream. The second Bitmap detaches the image
                // from the stream disposed at the end of this block.
                using var bmp = new Bitmap(stream);                      // defensive deep-copy (GDI+ lazy-decode trap)
                pages.Add(new ScannedPage { Image = new Bitmap(bmp), SourceName = src.Name });
                ScanLog.Write($"TWAIN: page {pages.Count} received");
            }
            catch (Exception ex) { ScanLog.Write("TWAIN: page transfer FAILED (card dropped): " + ex.Message); }
        }

        // A feeder can keep pulling the next card from the hopper even when
        // only one page was asked for. In single mode, once page 1 has arrived, the next
        // TransferReady cancels all pending transfers. The pages we did capture are never
        // touched; duplex still flows.
        void OnTransferReady(object? s, TransferReadyEventArgs e)
        {
            if (!duplex && pages.Count >= 1)
            {
                e.CancelAll = true;
                ScanLog.Write("TWAIN: TransferReady after page 1 → CancelAll");
            }
        }

        // All three handlers are unsubscribed so a later acquire on the shared session doesn't
        // receive this call's events. Every exit path after subscribing calls this.
        void Detach()
        {
            _session.DataTransferred -= OnTransferred;
            _session.TransferReady -= OnTransferReady;
            _session.SourceDisabled -= OnSourceDisabled;
            try { if (src.IsOpen) src.Close(); } catch { }
        }

        void OnSourceDisabled(object? s, EventArgs e)
        {
            ScanLog.Write($"TWAIN: source disabled — {pages.Count} page(s) total");
            Detach();
            // TrySetResult is used because the Enable-failure path may already have completed the
            // task.
            tcs.TrySetResult(pages);
        }

        // Handlers are attached before Open and Enable so no event from this acquire is missed.
        _session.DataTransferred += OnTransferred;
        _session.TransferReady += OnTransferReady;
        _session.SourceDisabled += OnSourceDisabled;

        try
        {
            if (src.Open() != ReturnCode.Success)
            {
                Detach();
                return Task.FromResult<IReadOnlyList<ScannedPage>>(Array.Empty<ScannedPage>());
            }

            // Capabilities are set while the source is open but not yet enabled, the only TWAIN
            // state that accepts them.
            ApplyCaps(src);

            // Cap transfers at one page in single mode; a duplex request turns on the source's
            // duplex so each sheet gives its front and back. Some devices refuse a cap; that is
            // logged and the scan goes on (extra pages are ignored in OnTransferred).
            if (!duplex)
            {
                try { src.Capabilities.CapXferCount.SetValue(1); }
                catch (Exception ex) { ScanLog.Write("TWAIN: XferCount=1 refused: " + ex.Message); }
            }
            else
            {
                try { src.Capabilities.CapDuplexEnabled.SetValue(BoolType.True); }
                catch (Exception ex) { ScanLog.Write("TWAIN: DuplexEnabled refused: " + ex.Message); }
            }

            var mode = showUi ? SourceEnableMode.ShowUI : SourceEnableMode.NoUI;
            ScanLog.Write($"TWAIN acquire: source='{src.Name}' showUi={showUi} duplex={duplex} dpi={_opt.Dpi}");
            // Enable returns once the source is running. The task completes only when
            // SourceDisabled fires or Enable fails.
            var rc = src.Enable(mode, false, hwnd); // completes in OnSourceDisabled
            if (rc != ReturnCode.Success)
            {
                ScanLog.Write($"TWAIN: Enable failed rc={rc}");
                Detach();
                tcs.TrySetResult(pages);
            }
        }
        catch (Exception ex)
        {
            Detach();
            tcs.TrySetException(ex);
        }

        return tcs.Task;
    }

    private void ApplyCaps(DataSource src)
    {
        try
        {
            // A zero or negative Dpi falls back to 300.
            int want = _opt.Dpi > 0 ? _opt.Dpi : 300;
            float actualDpi = want;
            var xRes = src.Capabilities.ICapXResolution;
            try
            {
                var available = xRes.GetValues().Select(v => (float)v).Where(v => v > 0).ToList();
                if (available.Count > 0)
                {
                    var beneath = available.Where(v => v <= want).ToList();
                    // This picks the highest offered resolution not above the request, else the
                    // lowest offered. Example: want 300 with {150, 200, 600} gives 200; with {600,
                    // 1200} it gives 600.
                    actualDpi = beneath.Count > 0 ? beneath.Max() : available.Min();
                }
            }
            catch { /* enumeration not supported or throws — fall through with the raw `want` */ }

            try { xRes.SetValue((TWFix32)actualDpi); } catch { }
            try { src.Capabilities.ICapYResolution.SetValue((TWFix32)actualDpi); } catch { }
            try { src.Capabilities.ICapPixelType.SetValue(_opt.Color ? PixelType.RGB : PixelType.Gray); } catch { }
        }
        catch { /* never fail acquire on cap negotiation */ }
    }

    public void Dispose()
    {
        // The session is closed only if Open succeeded.
        try { if (_opened) _session?.Close(); } catch { }
    }
}
