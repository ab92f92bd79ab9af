namespace AipGateway.API.Domain.Models.Response
{
    public class GeneralResponse
    {
        /// <summary>
        /// 0 with effectCount 5 is a sync that wrote 2+2+1 rows.
        /// </summary>
        public int errorCode { get; set; }
        public string? errorMessage { get; set; }
        public int effectCount { get; set; }
    }
}
