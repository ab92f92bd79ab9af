namespace AipGateway.API.Domain.Entities
{
    /// <summary>
    /// A row of TB_LINKED_DECRYPT_KEY joined with its server and system.
    /// </summary>
    public class LinkedDecryptKey
    {
        public int DecryptKeyId { get; set; }
        public string? DecryptKey { get; set; }
        public DateTime? ExpiredAt { get; set; }
        public int ServerId { get; set; }
        public string? ServerIpAddr { get; set; }
        public string? ServerDesc { get; set; }
        public int SystemId { get; set; }
        public string? SystemName { get; set; }
    }
}
