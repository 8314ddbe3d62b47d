/*
 * Checks that ImageHostFactory.Create chooses the host class from the options' Provider for each
 * named provider, and that an undefined enum value falls back to the null host instead of
 * throwing.
 */
using CardScanSeller.Services.Hosting;

namespace CardScanSeller.Tests;

public class ImageHostFactoryTests
{
    [Theory]
    [InlineData(ImageHostProvider.None, typeof(NullImageHost))]
    [InlineData(ImageHostProvider.Imgur, typeof(ImgurImageHost))]
    [InlineData(ImageHostProvider.Custom, typeof(CustomImageHost))]
    [InlineData(ImageHostProvider.Tellero, typeof(TelleroImageHost))]   // its constructor does not touch App
    [InlineData((ImageHostProvider)9, typeof(NullImageHost))]
    public void MapsEachProvider(ImageHostProvider p, Type expected) =>
        Assert.IsType(expected, ImageHostFactory.Create(new ImageHostOptions { Provider = p }, new HttpClient()));
}
