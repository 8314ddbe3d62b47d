namespace CardScanSeller.Services.Hosting;

/// <summary>The combo index in SettingsWindow is cast to this enum, so the values are fixed.</summary>
public enum ImageHostProvider { None = 0, Imgur = 1, Custom = 2, Tellero = 3 }

/// <summary>Uploads a local image and returns its public URL (null when not hosted).</summary>
public interface IImageHost
{
    bool IsConfigured { get; }
    string DisplayName { get; }
    Task<string?> UploadAsync(string localPath, CancellationToken ct = default);
}
