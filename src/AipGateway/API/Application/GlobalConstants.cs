namespace AipGateway.API.Application
{
    public static class GlobalConstants
    {
        /// <summary>
        /// Result text of a call that succeeded.
        /// </summary>
        public const string API_RESULT_SUCCESS = "SUCCESS";
    }
}
