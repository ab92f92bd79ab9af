/*
 * Runs the supervising instance of the gateway and keeps several copies of the same executable
 * alive. Start builds the host with this class as a hosted service. The constructor then launches
 * Bindings children, each given a port and the ProcessId setting as command-line arguments, and
 * records them in the static list. ExecuteAsync polls that list every five seconds and restarts
 * any entry whose start returned null or whose process id no longer resolves. Dispose kills every
 * recorded child that is still found running.
 */
using AipGateway.API.Application.Configurations;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;

namespace AipGateway.AIP.Service.WindowsService
{
    public class AipServiceMain : BackgroundService
    {
        private readonly ILogger<AipServiceMain> _log;
        private readonly AipSettings _aipSettings;
        private static WebApplicationBuilder _builder;

        /// <summary>
        /// Static, so every instance shares one list. The constructor fills it, and the monitor
        /// loop replaces handles inside its entries in place.
        /// </summary>
        private static List<AipProcessInformation> _AipProcessList = new List<AipProcessInformation>();

        public AipServiceMain(ILogger<AipServiceMain> log, AipSettings aipSettings)
        {
            _log = log;
            _aipSettings = aipSettings;

            // The children start at construction, so the list is complete before ExecuteAsync
            // begins polling it.
            InitializeSubProcess();
        }

        #region Private Method

        private void InitializeSubProcess()
        {
            // The children are new instances of this same running executable.
            string filePath = Process.GetCurrentProcess().MainModule.FileName;

            int currPort = _aipSettings.Port;

            for (int i = 0; i < _aipSettings.Bindings; i++)
            {
                // Ports follow the main port. For example, Port 5000 with Bindings 3 gives 5001,
                // 5002 and 5003, so the main port is never handed to a child.
                int port = currPort + i + 1;

                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = filePath,
                    Arguments = $"{port} {_aipSettings.ProcessId}",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                var item = new AipProcessInformation()
                {
                    ProcessName = filePath,
                    CreateAt = DateTime.Now,
                    Port = port,
                    process = Process.Start(startInfo)
                };

                // Process.Start can return null. The entry is still added below, so the monitor
                // loop retries that port.
                if (item.process == null)
                {
                    _log.LogError("Aip Process Start Failed: {0} ==> Port: {1}.", filePath, port);
                }
                else
                {
                    _log.LogInformation("Aip Process Start {0} ==> Port: {1}, PID: {2}.", filePath, port, item.process.Id);
                }

                _AipProcessList.Add(item);
            }
        }

        /// <summary>
        /// Repeats the launch settings of InitializeSubProcess for a single port. The monitor loop
        /// uses it to replace a failed or vanished child.
        /// </summary>
        private Process? StartSubProcess(int port)
        {
            string filePath = Process.GetCurrentProcess().MainModule.FileName;

            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = filePath,
                Arguments = $"{port} {_aipSettings.ProcessId}",
                CreateNoWindow = true,
                UseShellExecute = false
            };

            return Process.Start(startInfo);
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id. This maps the throw
        /// to null, so callers only test for absence.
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
        #endregion

        #region override Method
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            stoppingToken.Register(() =>
            {
                _log.LogInformation("ServiceA is stopping.");
            });

            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var item in _AipProcessList)
                {
                    var p = item.process;

                    // A null handle means the last start returned null, so the start is retried on
                    // every pass until it succeeds.
                    if (p == null)
                    {
                        _log.LogError("Aip Process Start Failed: {0} ==> Port: {1}.", item.ProcessName, item.Port);

                        item.process = StartSubProcess(item.Port);
                    }
                    else
                    {
                        using Process? aliveProcess = FindProcess(p.Id);

                        if (aliveProcess == null)
                        {
                            _log.LogError("Aip Process Terminated: {0} ==> Port: {1}.", item.ProcessName, item.Port);

                            // The stale handle is released before the entry gets a new one.
                            p.Dispose();
                            item.process = StartSubProcess(item.Port);
                        }
                    }
                }

                // The token is passed to Task.Delay, so stopping cancels the wait with an
                // exception instead of waiting out the five seconds.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }

        public override void Dispose()
        {
            _log.LogError("Aip Service Main terminated.");

            foreach (var item in _AipProcessList)
            {
                var p = item.process;

                if (p == null)
                {
                    continue;
                }

                // Entries without a handle were skipped above. A child is killed only if its id
                // still resolves to a process.
                Process? aliveProcess = FindProcess(p.Id);
                if (aliveProcess != null)
                {
                    _log.LogInformation("Aip Process Kill: {0}, {1}", p.Id, item.Port);
                    aliveProcess.Kill();
                }
            }
            base.Dispose();
        }

        #endregion

        #region public Method

        /// <summary>
        /// Entry point for the supervising role. It creates the builder, registers this class so
        /// the host constructs it, and runs the host.
        /// </summary>
        public static void Start(AipSettings aipSettings)
        {
            _builder = AipGatewayHost.CreateBuilder(aipSettings);
            _builder.Services.AddHostedService<AipServiceMain>();
            AipGatewayHost.Run(_builder, aipSettings);
        }
        #endregion
    }

}
