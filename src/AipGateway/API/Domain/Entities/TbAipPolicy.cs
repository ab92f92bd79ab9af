namespace AipGateway.API.Domain.Entities
{
    /// <summary>
    /// A row of TB_AIP_POLICY.
    /// </summary>
    public class TbAipPolicy
    {
        public int PolicyId { get; set; }
        /// <summary>
        /// Filled from the labels, so this holds a label's GUID.
        /// </summary>
        public string? PolicyGuid { get; set; }
        public string? PolicyName { get; set; }
        public string? PolicyDesc { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public bool UseYn { get; set; }
    }
}
