namespace AipGateway.AIP
{
    /// <summary>
    /// A protection template as the protection service serves it.
    /// </summary>
    public class AipTemplate
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }
}
