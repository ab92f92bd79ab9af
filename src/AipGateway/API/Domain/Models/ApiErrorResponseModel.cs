using System.Net;

namespace AipGateway.API.Domain.Models
{
    /// <summary>
    /// The reply body for an ApiException.
    /// </summary>
    public class ApiErrorResponseModel
    {
        public HttpStatusCode StatusCode { get; set; }
        public int errorCode { get; set; }
        public string? Message { get; set; }
    }
}
