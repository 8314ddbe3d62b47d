namespace CardScanSeller.Services;

/// <summary>What kind of problem a <see cref="HealthIssue"/> is. <see cref="Block"/> issues
/// keep the listing disabled; <see cref="Warn"/> issues are surfaced but the listing can go live.</summary>
public enum HealthSeverity { Block, Warn }

/// <summary>The individual checks <see cref="ListingHealth.Check"/> can report.</summary>
public enum HealthCode { NoFrontImage, NoPrice, NoCategory, NoIdentity, NoQuantity, PriceVsComps }

/// <summary>One listing-health problem: how bad it is, which check raised it, and an optional
/// human-readable detail (e.g. the comp figure behind <see cref="HealthCode.PriceVsComps"/>).</summary>
public readonly record struct HealthIssue(HealthSeverity Severity, HealthCode Code, string? Detail = null);
