/*
 * Prepares an image for upload by capping its longer side at MaxEdge pixels. GIFs, images already
 * within the limit and anything that fails to decode are returned unchanged, with a type taken
 * from the extension. Larger images are scaled proportionally and re-encoded as JPEG at quality 90
 * with a .jpg filename.
 */
using System.Windows.Media.Imaging;

namespace CardScanSeller.Services.Hosting;

public static class UploadResizer
{
    public const int MaxEdge = 2000;

    public static (byte[] data, string contentType, string filename) Prepare(string localPath, byte[] original)
    {
        var ext = Path.GetExtension(localPath).ToLowerInvariant();
        var contentType = ext switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg",
        };
        // Without this early return, a GIF would be resized from Frames[0] alone and only its
        // first frame would survive.
        if (ext == ".gif") return (original, contentType, Path.GetFileName(localPath));

        try
        {
            using var ms = new MemoryStream(original);
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            var maxEdgePx = Math.Max(frame.PixelWidth, frame.PixelHeight);
            if (maxEdgePx <= MaxEdge)
                return (original, contentType, Path.GetFileName(localPath));

            // For example, a 4000×3000 scan gives a scale of 0.5 and comes out as a 2000×1500
            // JPEG.
            var scale = (double)MaxEdge / maxEdgePx;
            var t = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
            var enc = new JpegBitmapEncoder { QualityLevel = 90 };
            enc.Frames.Add(BitmapFrame.Create(t));
            using var outMs = new MemoryStream();
            enc.Save(outMs);
            return (outMs.ToArray(), "image/jpeg", Path.ChangeExtension(Path.GetFileName(localPath), ".jpg"));
        }
        catch
        {
            // Any failure to decode or encode falls back to the original bytes, type and name.
            return (original, contentType, Path.GetFileName(localPath));
        }
    }
}
