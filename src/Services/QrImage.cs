using System.Drawing;
using QRCoder;

namespace CardScanSeller.Services;

/// <summary>Renders a string (e.g. a <see cref="QrPayload"/> JSON blob) as a QR code on a
/// System.Drawing.Bitmap whose lifetime is not tied to any underlying memory stream.</summary>
public static class QrImage
{
    /// <summary>Uses QR error-correction level Q (about 25% redundancy) — robust against a
    /// dented/scuffed sleeve or a slightly blurry phone capture.</summary>
    public static Bitmap Create(string data, int pixelsPerModule = 8)
    {
        using var gen = new QRCodeGenerator();
        // forceUtf8 false lets QRCoder choose its default text encoding for the payload.
        using var qrData = gen.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q, forceUtf8: false);
        // GetGraphic returns encoded image bytes, so pixelsPerModule 8 makes each module 8 by 8
        // pixels.
        using var stream = new MemoryStream(new BitmapByteQRCode(qrData).GetGraphic(pixelsPerModule));
        using var bmp = new Bitmap(stream);
        // A Bitmap built from a stream needs that stream alive; copying lets the stream and first
        // bitmap dispose safely.
        return new Bitmap(bmp); // detach from the disposed stream
    }
}
