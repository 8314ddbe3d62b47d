/*
 * Maps the selected provider to an IImageHost that shares the given HttpClient. Any unmatched
 * value gives a host that never uploads.
 */
using System.Net.Http;

namespace CardScanSeller.Services.Hosting;

public static class ImageHostFactory
{
    public static IImageHost Create(ImageHostOptions opt, HttpClient http) => opt.Provider switch
    {
        ImageHostProvider.Imgur => new ImgurImageHost(opt, http),
        ImageHostProvider.Custom => new CustomImageHost(opt, http),
        ImageHostProvider.Tellero => new TelleroImageHost(http),
        _ => new NullImageHost(),
    };
}
