using System.Net;

namespace AipGateway.API.Domain.Models
{
    /// <summary>
    /// The reply body that BaseModule builds for a failed call.
    /// </summary>
    public class ErrorResponseModel
    {
        public string? Message { get; set; }
        public ErrorDetailResponseModel? Result { get; set; }
        public object? InternalResults { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public bool Success { get; set; }
    }
}
