namespace AipGateway.API.Domain.Models
{
    /// <summary>
    /// What an ErrorResponseModel tells of the exception behind it.
    /// </summary>
    public class ErrorDetailResponseModel
    {
        public string? ExceptionMessage { get; set; }
        public string? StackTrace { get; set; }
        public string? ExceptionMessageDetail { get; set; }
        public string? ReferenceErrorCode { get; set; }
        public IDictionary<string, string[]>? ValidationErrors { get; set; }
    }
}
