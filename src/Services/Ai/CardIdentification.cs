/*
 * Result of one identification attempt: card fields that default to empty strings, so readers need
 * no null checks, plus the provider name, the raw reply text and an error message.
 */
namespace CardScanSeller.Services.Ai
{
    public class CardIdentification
    {
        public string Category { get; set; } = "";
        public string Player { get; set; } = "";
        public string Team { get; set; } = "";
        public string Year { get; set; } = "";
        public string SetName { get; set; } = "";
        public string CardNumber { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Parallel { get; set; } = "";
        public string Variation { get; set; } = "";
        public string Insert { get; set; } = "";
        public string PrintRun { get; set; } = "";
        public string Condition { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public bool Rookie { get; set; }
        public bool Autograph { get; set; }
        public string Grade { get; set; } = "";
        public string Grader { get; set; } = "";
        public string CertNumber { get; set; } = "";
        public double Confidence { get; set; }
        public decimal ValueLow { get; set; }
        public decimal ValueMed { get; set; }
        public decimal ValueHigh { get; set; }
        public string Provider { get; set; } = "";
        /// <summary>
        /// Holds the text handed to ParseJson; error results built before parsing leave it null.
        /// </summary>
        public string? Raw { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// True only when Error is null or empty, so a missing key, an HTTP failure or a parse
        /// failure each make it false.
        /// </summary>
        public bool Success => string.IsNullOrEmpty(Error);
    }
}
