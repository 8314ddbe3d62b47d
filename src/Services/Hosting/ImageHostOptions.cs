/*
 * The image hosting choice and per-provider settings. Each host reads only its own fields.
 */
namespace CardScanSeller.Services.Hosting;

public class ImageHostOptions
{
    public ImageHostProvider Provider { get; set; } = ImageHostProvider.Tellero;
    public string ImgurClientId { get; set; } = "";
    public string CustomUploadUrl { get; set; } = "";
    public string CustomAuthHeader { get; set; } = "";
}
