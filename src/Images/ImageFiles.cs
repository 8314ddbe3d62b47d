using System.Drawing;
using System.Drawing.Imaging;
using OpenCvSharp;
using CardScanSeller.Services;

namespace CardScanSeller.Images;

/// <summary>Conversions between scanner bitmaps, OpenCV images and the JPEG files in the images folder.</summary>
public static class ImageFiles
{
    /// <summary>A scanner bitmap as an OpenCV BGR image.</summary>
    public static Mat ToMat(Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return Cv2.ImDecode(ms.ToArray(), ImreadModes.Color);
    }

    /// <summary>Writes the image as a JPEG in the images folder under a new unique name; returns its path.</summary>
    public static string SaveJpeg(Mat image, string namePrefix)
    {
        Directory.CreateDirectory(AppPaths.ImagesDirectory);
        var path = Path.Combine(AppPaths.ImagesDirectory, $"{namePrefix}_{DateTime.Now:yyyyMMddHHmmssfff}.jpg");
        // Encoded in memory: OpenCV's own file writing fails on non-ASCII paths on Windows.
        File.WriteAllBytes(path, image.ImEncode(".jpg", new ImageEncodingParam(ImwriteFlags.JpegQuality, 92)));
        return path;
    }

    /// <summary>Crops the card out of a scanned or imported page and saves it as a JPEG. When no card
    /// is found the whole page is kept (Cropped false), so the image is never lost.</summary>
    public static (string Path, int Width, int Height, bool Cropped) SaveCropped(ImageProcessingService imaging, Mat page, string namePrefix)
    {
        var crop = imaging.AutoCrop(page);
        using var img = crop.Image;
        return (SaveJpeg(img, namePrefix), img.Width, img.Height, crop.Success);
    }
}
