namespace CardScanSeller.Services.Ai
{
    public enum AiProvider { Claude, Gemini, Ximilar, Tellero }

    /// <summary>A service that reads a card's fields from its images.</summary>
    public interface ICardIdentifier
    {
        AiProvider Provider { get; }
        string DisplayName { get; }
        bool IsConfigured { get; }
        Task<CardIdentification> IdentifyAsync(byte[] frontJpeg, byte[] backJpeg, CancellationToken ct = default);
    }
}
