using System.Runtime.InteropServices;
using System.Text;

namespace CardScanSeller.Services;

/// <summary>Encrypt SECRETS (router/API passwords) at rest with Windows DPAPI,
/// bound to this Windows user. A plaintext config.json stolen off the machine
/// then yields nothing; the app still decrypts transparently for its own user.
/// Stored with a DPAPI: prefix so a legacy plaintext value round-trips as-is.</summary>
public static partial class Secrets
{
    /// <summary>
    /// Which path a value takes depends only on this prefix. A plaintext that happens to start with
    /// it passes through Protect unchanged, and Unprotect tries to decode it as a blob.
    /// </summary>
    private const string Marker = "DPAPI:";
    /// <summary>
    /// With prompts forbidden, DPAPI fails instead of blocking when there is no desktop to show UI
    /// on.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// The sequential layout matches the native blob: a byte count followed by a data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    /// <summary>Plaintext → stored form. Already-marked strings pass through;
    /// empty stays empty. If protection fails we store the plaintext (graceful:
    /// a headless/SYSTEM context with no user profile must not lose the value).</summary>
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return plain ?? "";
        // A value that is already protected passes through, so calling Protect twice never wraps
        // it twice.
        if (plain.StartsWith(Marker, StringComparison.Ordinal)) return plain;
        try
        {
            var b = Transform(Encoding.UTF8.GetBytes(plain), true);
            return b == null ? plain : Marker + Convert.ToBase64String(b);
        }
        catch { return plain; }
    }

    /// <summary>Stored form → plaintext. Unmarked (legacy) strings pass through;
    /// a DPAPI blob that won't decrypt on this machine/user returns unchanged
    /// (the calling feature then fails on its own and the user re-enters it).</summary>
    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored)) return stored ?? "";
        if (!stored.StartsWith(Marker, StringComparison.Ordinal)) return stored;
        try
        {
            // Invalid base64 after the marker throws FormatException. The catch below then returns
            // the stored text unchanged.
            var b = Transform(Convert.FromBase64String(stored[Marker.Length..]), false);
            return b == null ? stored : Encoding.UTF8.GetString(b);
        }
        catch { return stored; }
    }
}

public static partial class Secrets
{
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>DPAPI protect/unprotect for the current user; null when DPAPI fails.</summary>
    private static byte[]? Transform(byte[] data, bool protect)
    {
        // The native call reads from a raw pointer, so the bytes are copied into unmanaged memory.
        // That memory is freed in the finally block.
        var input = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        var output = new DATA_BLOB();
        try
        {
            Marshal.Copy(data, 0, input.pbData, data.Length);
            var ok = protect
                ? CryptProtectData(ref input, "", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output);
            if (!ok) return null;
            var result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
            // DPAPI allocates the output buffer, so it is released with LocalFree. The pointer
            // stays zero when the call failed.
            if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
        }
    }
}
