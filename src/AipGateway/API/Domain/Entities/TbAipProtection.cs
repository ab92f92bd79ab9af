namespace AipGateway.API.Domain.Entities
{
    /// <summary>
    /// A row of TB_AIP_PROTECTION.
    /// </summary>
    public class TbAipProtection
    {
        public int ProtectionId { get; set; }
        /// <summary>
        /// Holds a template's GUID; the template writes of AipDbRepository read and write this
        /// table.
        /// </summary>
        public string? ProtectionGuid { get; set; }
        public string? ProtectionName { get; set; }
        public string? ProtectionDesc { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public bool UseYn { get; set; }
    }
}
