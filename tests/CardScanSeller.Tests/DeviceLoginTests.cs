/*
 * Tests the static DeviceLogin helpers. SiteRoot strips a trailing "api" segment without regard to
 * case. WebLocale maps an app language to a locale segment the site serves, falling back to
 * English. IsStateValid needs a non-empty state that matches exactly, and StableMachineId returns
 * the same 32-character lowercase hex string on each call.
 */
using System.Text.RegularExpressions;
using CardScanSeller.Services.Website;

namespace CardScanSeller.Tests;

public class DeviceLoginTests
{
    [Fact]
    public void SiteRootDropsTheApiSuffix()
    {
        Assert.Equal("https://site.example", DeviceLogin.SiteRoot("https://site.example/api/"));
        Assert.Equal("https://site.example", DeviceLogin.SiteRoot("https://site.example/API"));
        // "/apis" is kept, so only a whole api segment is removed, not any path that starts with
        // it.
        Assert.Equal("https://site.example/apis", DeviceLogin.SiteRoot("https://site.example/apis"));
        Assert.Equal("", DeviceLogin.SiteRoot(null!));
    }

    [Theory]
    [InlineData("jp", "ja")]
    [InlineData("JP", "ja")]
    [InlineData("/de/", "de")]
    [InlineData("zh-Hant", "zh-Hant")]
    [InlineData("EN", "en")]
    [InlineData("xx", "en")]
    [InlineData(null, "en")]
    public void WebLocaleMapsToAServedSegment(string? lang, string expected) => Assert.Equal(expected, DeviceLogin.WebLocale(lang!));

    [Fact]
    public void StateMustComeBackUnchangedAndMachineIdIsStableHex()
    {
        Assert.True(DeviceLogin.IsStateValid("abc", "abc"));
        Assert.False(DeviceLogin.IsStateValid("abc", "ABC"));
        Assert.False(DeviceLogin.IsStateValid("abc", null));
        // Two equal empty states still fail, so an empty state never validates.
        Assert.False(DeviceLogin.IsStateValid("", ""));
        Assert.False(DeviceLogin.IsStateValid(null, "abc"));

        var id = DeviceLogin.StableMachineId();   // no registry here: the host and user name stand in
        Assert.Matches(new Regex("^[0-9a-f]{32}$"), id);
        Assert.Equal(id, DeviceLogin.StableMachineId());
    }
}
