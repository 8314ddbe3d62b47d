/*
 * Holds one named section of listing-description HTML with an on/off switch, plus a factory for
 * the starting set of sections. EbayDescriptionBuilder.BuildBlocks walks a list of these in order,
 * skips disabled ones and ones with blank Html, writes a non-blank Title as a section heading and
 * inserts Html unencoded. Defaults builds fresh instances on every call, so the result can be
 * edited without changing later defaults.
 */
namespace CardScanSeller.Services.Ebay;

/// <summary>A reusable, editable section of the eBay listing description (HTML).</summary>
public class DescriptionBlock
{
    /// <summary>
    /// The description builder does not read Key, so two blocks that share a Key render side by
    /// side with no effect on output.
    /// </summary>
    public string Key { get; set; } = "";
    /// <summary>
    /// Plain text heading. The builder HTML-encodes it and emits it only when it is not blank, so a
    /// block with an empty Title gets no heading.
    /// </summary>
    public string Title { get; set; } = "";
    /// <summary>
    /// Raw markup that is inserted into the description as is. A blank value makes the builder skip
    /// the whole block, heading included.
    /// </summary>
    public string Html { get; set; } = "";
    /// <summary>
    /// Starts true, so a block created without setting this flag appears in the output.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Safe copy.</summary>
    public DescriptionBlock Clone() => new()
    { Key = Key, Title = Title, Html = Html, Enabled = Enabled };

    /// <summary>
    /// Returns a new list of four new blocks on each call, keyed payment, shipping, returns and
    /// about, all enabled and in the order they will render. Nothing is shared between calls, so
    /// editing one returned list or block leaves later results unchanged. The CRLF pairs inside the
    /// strings pass through into the description unchanged.
    /// </summary>
    public static List<DescriptionBlock> Defaults() => new()
    {
        new DescriptionBlock { Key = "payment", Title = "Payment", Enabled = true, Html =
            "<div style=\"border:1px solid #e3e3e3;border-radius:8px;padding:14px 18px;max-width:540px;margin:10px auto;text-align:left;\">\r\n  <div style=\"font-weight:600;font-size:1.05em;margin-bottom:8px;\">&#128179; Payment Policy</div>\r\n  <ul style=\"margin:0;padding-left:18px;color:#444;line-height:1.5;\">\r\n    <li>Secure Transactions: All payments are securely processed and managed by eBay for your protection.</li>\r\n    <li>Immediate Payment: For &quot;Buy It Now&quot; listings, immediate payment is required to ensure a smooth and fast transaction.</li>\r\n  </ul>\r\n  <div style=\"color:#c0392b;font-weight:600;margin-top:10px;\">&#9888; Customs &amp; Duties (International Buyers)</div>\r\n  <p style=\"color:#666;font-size:.9em;margin:4px 0 0;\">Import duties, taxes, and charges are not included in the item price or shipping cost. These charges are the buyer's responsibility. Please check with your country's customs office to determine what these additional costs will be before buying.</p>\r\n</div>" },
        new DescriptionBlock { Key = "shipping", Title = "Shipping", Enabled = true, Html =
            "<div style=\"border:1px solid #e3e3e3;border-radius:8px;padding:14px 18px;max-width:540px;margin:10px auto;text-align:left;\">\r\n  <div style=\"font-weight:600;font-size:1.05em;margin-bottom:8px;\">&#9992; Shipping &amp; Handling</div>\r\n  <ul style=\"margin:0;padding-left:18px;color:#444;line-height:1.5;\">\r\n    <li>Handling Time: All orders are shipped within 1 business day after receiving cleared payment.</li>\r\n    <li>Secure Packing: Every card is protected in a penny sleeve and top loader, then shipped in a bubble mailer to ensure safe arrival.</li>\r\n    <li>Service: Standard Shipping from Thailand via Thailand Post (ePacket) with a registered tracking number.</li>\r\n  </ul>\r\n  <div style=\"font-weight:600;margin-top:10px;\">&#128205; Estimated Delivery Times:</div>\r\n  <ul style=\"margin:4px 0 0;padding-left:18px;color:#444;line-height:1.5;\">\r\n    <li>USA: 6&ndash;14 business days</li>\r\n    <li>Worldwide: 5&ndash;21 business days</li>\r\n    <li>Thailand: 1&ndash;3 business days</li>\r\n  </ul>\r\n</div>" },
        new DescriptionBlock { Key = "returns", Title = "Returns and Claims", Enabled = true, Html =
            "<div style=\"border:1px solid #e3e3e3;border-radius:8px;padding:14px 18px;max-width:540px;margin:10px auto;text-align:left;\">\r\n  <div style=\"font-weight:600;font-size:1.05em;margin-bottom:8px;\">&#128260; Return &amp; Refund Policy</div>\r\n  <p style=\"font-weight:600;color:#333;margin:0 0 6px;\">Due to the nature of collectible cards, all sales are final.</p>\r\n  <p style=\"color:#444;margin:0 0 8px;\">Please review all photos and descriptions carefully before purchase. Returns are accepted ONLY if the wrong item is sent or the item is significantly different from the description.</p>\r\n  <p style=\"color:#666;font-size:.9em;margin:0;\">Mandatory Requirement for Claims: to ensure a fair resolution for both parties, a full unboxing video (continuous footage from the sealed package to the card inspection) is strictly required as proof. Please contact us via eBay Message within 3 days of receipt for any issues.</p>\r\n  <p style=\"text-align:center;font-weight:600;margin-top:10px;\">Thank you for your understanding and support!</p>\r\n</div>" },
        new DescriptionBlock { Key = "about", Title = "About Us", Enabled = true, Html =
            "<div style=\"text-align:center;padding:12px;\">\r\n  <div style=\"font-weight:700;letter-spacing:3px;font-size:1.25em;color:#222;\">HARBOR CARD CO</div>\r\n  <div style=\"color:#888;font-size:.82em;letter-spacing:2px;margin-top:2px;\">NOVA &middot; SPORTS &middot; TCG SPECIALIST</div>\r\n  <p style=\"color:#555;max-width:480px;margin:12px auto 0;line-height:1.5;\">Thank you for shopping with us! We are passionate collectors specialising in graded sports cards and trading card games. Every card is carefully inspected, scanned, and securely packed for its journey to you.</p>\r\n</div>" },
    };
}
