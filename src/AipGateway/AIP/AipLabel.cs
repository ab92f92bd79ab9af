namespace AipGateway.AIP
{
    /// <summary>
    /// A sensitivity label as the protection service serves it.
    /// </summary>
    public class AipLabel
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }
}
