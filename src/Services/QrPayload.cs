namespace CardScanSeller.Services;

/// <summary>What a packing insert's QR code carries, as JSON (<see cref="QrImage"/>).</summary>
public record QrPayload(string Sku, string Cert, string ListingUrl);
