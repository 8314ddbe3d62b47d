using System.Drawing;
using System.Drawing.Imaging;
using OpenCvSharp;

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
        Directory.CreateDirectory(Services.AppPaths.ImagesDirectory);
        var path = Path.Combine(Services.AppPaths.ImagesDirectory, $"{namePrefix}_{DateTime.Now:yyyyMMddHHmmssfff}.jpg");
        Cv2.ImWrite(path, image, new ImageEncodingParam(ImwriteFlags.JpegQuality, 92));
        return path;
    }
}
