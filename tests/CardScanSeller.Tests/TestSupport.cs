using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardScanSeller.Tests;

/// <summary>Points the app's data folder (local application data) at a fresh temp folder before any test runs.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "css-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
    }

    /// <summary>A fresh, empty catalogue database.</summary>
    public static void ResetDatabase()
    {
        Services.AppPaths.EnsureCreated();
        using var db = new Data.AppDbContext();
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
    }
}

/// <summary>Answers each HTTP request through a function and records the requests with their bodies.</summary>
internal class StubHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _answer;
    public List<(HttpRequestMessage Request, string Body)> Calls { get; } = new();

    public StubHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) => _answer = answer;

    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        Calls.Add((request, body));
        return _answer(request, body);
    }
}

/// <summary>A test that needs OpenCvSharp's native runtime, which is served for linux-x64 only: skipped elsewhere.</summary>
public sealed class OpenCvFactAttribute : FactAttribute
{
    public OpenCvFactAttribute()
    {
        if (!OperatingSystem.IsLinux() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            Skip = "OpenCvSharp's native runtime is served for linux-x64 only.";
    }
}
