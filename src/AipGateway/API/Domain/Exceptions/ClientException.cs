using System.Net;

namespace AipGateway.API.Domain.Exceptions
{
    /// <summary>
    /// A failure to report to the client with its own message, results and HTTP status.
    /// </summary>
    public class ClientException : Exception
    {
        public string? ExceptionMessage { get; set; }
        public object? Results { get; set; }
        public HttpStatusCode? StatusCode { get; set; }
    }
}
