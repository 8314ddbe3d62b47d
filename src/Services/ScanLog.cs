using System.Globalization;

namespace CardScanSeller.Services;

/// <summary>Debug log shared by the detection and scanner code.</summary>
public static class ScanLog
{
    /// <summary>Appends a timestamped line to scan-debug.log (best-effort, never throws).</summary>
    public static void Write(string msg)
    {
        // Logging must never break a scan, so any IO or path failure is swallowed and the line is
        // simply lost.
        try
        {
            File.AppendAllText(
                Path.Combine(AppPaths.DataDirectory, "scan-debug.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + msg + "\r\n");
        }
        catch { }
    }
}
