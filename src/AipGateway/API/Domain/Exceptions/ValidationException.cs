namespace AipGateway.API.Domain.Exceptions
{
    /// <summary>
    /// A request that failed validation, with the errors of each field.
    /// </summary>
    public class ValidationException : Exception
    {
        public IDictionary<string, string[]>? Errors { get; set; }

        public ValidationException(string message, Exception? innerException = null) : base(message, innerException)
        {
        }
    }
}
