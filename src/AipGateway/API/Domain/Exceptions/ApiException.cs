namespace AipGateway.API.Domain.Exceptions
{
    /// <summary>
    /// A failure that the API answers with its own error code and message.
    /// </summary>
    public class ApiException : Exception
    {
        public int errorCode { get; set; }
        public string? errorMessage { get; set; }
    }
}
