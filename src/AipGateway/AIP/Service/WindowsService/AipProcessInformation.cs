/*
 * Records one launched child process: executable path, start time, assigned port and a handle that
 * may be null.
 */
namespace AipGateway.AIP.Service.WindowsService
{
    public class AipProcessInformation
    {
        public string ProcessName { get; set; } = string.Empty;
        public DateTime CreateAt { get; set; }
        public int Port { get; set; }
        public System.Diagnostics.Process? process { get; set; }

    }
}
