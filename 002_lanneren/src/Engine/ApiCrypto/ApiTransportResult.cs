namespace lanneren.Engine.ApiCrypto
{
    /// <summary>
    /// Record of how one request was delivered. Body starts empty rather than null. PrimaryStatus
    /// is nullable, so "no status" stays distinct from every status code.
    /// </summary>
    public sealed class ApiTransportResult
    {
        public string Body { get; set; } = string.Empty;
        public bool UsedFallback { get; set; }
        public string FailReason { get; set; }
        public int? PrimaryStatus { get; set; }
        public long PrimaryLatencyMs { get; set; }
        public string PrimaryUrl { get; set; }
        public string FallbackUrl { get; set; }
    }
}
