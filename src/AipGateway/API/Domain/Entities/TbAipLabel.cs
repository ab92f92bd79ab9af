namespace AipGateway.API.Domain.Entities
{
    /// <summary>
    /// A row of TB_AIP_LABEL.
    /// </summary>
    public class TbAipLabel
    {
        public int LabelId { get; set; }
        public string? LabelGuid { get; set; }
        public string? LabelName { get; set; }
        public string? LabelDesc { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        /// <summary>
        /// The sync only sets this, to 1 on insert.
        /// </summary>
        public bool UseYn { get; set; }
    }
}
