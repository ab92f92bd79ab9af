namespace AipGateway.API.Domain.Entities
{
    /// <summary>
    /// A row of TB_LINKED_API_KEY joined with its server and system.
    /// </summary>
    public class LinkedApiKey
    {
        /// <summary>
        /// Filled from A.Id through the alias in LoadLinkedApiKeys.
        /// </summary>
        public int ApiKeyId { get; set; }
        public string? ApiKey { get; set; }
        /// <summary>
        /// Dapper fills these flags by name, so they must match the columns selected in
        /// LoadLinkedApiKeys.
        /// </summary>
        public bool policyLookupYn { get; set; }
        public bool fileInfoLookupYn { get; set; }
        public bool applyLabelYn { get; set; }
        public bool releaseLabelYn { get; set; }
        public bool encryptionFileYn { get; set; }
        public bool decryptionFileYn { get; set; }
        public DateTime? ExpiredAt { get; set; }
        public int ServerId { get; set; }
        public string? ServerIpAddr { get; set; }
        public string? ServerDesc { get; set; }
        public int SystemId { get; set; }
        public string? SystemName { get; set; }
    }
}
