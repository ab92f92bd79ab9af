/*
 * Runs the child role of the gateway. Start builds the host with this class as its hosted service.
 * ExecuteAsync then checks every five seconds whether the process whose id is the ProcessId
 * setting still exists. If that process is gone, the child kills itself, so it ends along with the
 * process it was given.
 */
using AipGateway.API.Application.Configurations;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;

namespace AipGateway.AIP.Service.WindowsService
{
    public class AipServiceSub : BackgroundService
    {
        private readonly ILogger<AipServiceSub> _log;
        private readonly AipSettings _aipSettings;
        private static WebApplicationBuilder _builder;

        public AipServiceSub(ILogger<AipServiceSub> log, AipSettings aipSettings)
        {
            _log = log;
            _aipSettings = aipSettings;
        }

        public static void Start(AipSettings aipSettings)
        {
            _builder = AipGatewayHost.CreateBuilder(aipSettings);
            _builder.Services.AddHostedService<AipServiceSub>();
            AipGatewayHost.Run(_builder, aipSettings);
        }

        /// <summary>
        /// Returns null instead of throwing when no process has that id, which is the signal to
        /// shut down.
        /// </summary>
        private static Process? FindProcess(int processId)
        {
            try
            {
                return Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            stoppingToken.Register(() =>
            {
                _log.LogInformation("ServiceA is stopping.");
            });

            while (!stoppingToken.IsCancellationRequested)
            {
                Process? aliveProcess = FindProcess(_aipSettings.ProcessId);

                if (aliveProcess == null)
                {
                    _log.LogError("Aip Process Terminated: {0}.", _aipSettings.ProcessId);

                    // Kills the current process outright, so the loop and the host do not get to
                    // finish.
                    Process.GetCurrentProcess().Kill();
                }

                // Cancelling the token ends the wait early with an exception, which stops the
                // loop.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
