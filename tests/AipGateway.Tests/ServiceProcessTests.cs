/*
 * Starts the built AipGateway executable as a real process, configured through TB_AIP_CONFIG rows
 * keyed by ServerId, and polls its HTTP API on three consecutive ports. Workers are found by
 * scanning /proc for command lines whose third argument is the service's pid. The test kills one
 * worker and waits for its replacement, then deletes tenant.json to get a problem reply. Finally
 * it kills the service and waits for the workers to exit. The finally block kills any processes
 * still alive and deletes the rows tagged with this run's prefix.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using AipGateway.AIP;
using AipGateway.API.Domain.Models.Response;
using Xunit;

namespace AipGateway.Tests;

/// <summary>
/// Runs the program's own executable as the service with two workers, bounded in time; every
/// process that it starts is stopped at the end.
/// </summary>
public class ServiceProcessTests
{
    /// <summary>
    /// Passed to the child process as its Id variable, and used to key the config rows and their
    /// cleanup.
    /// </summary>
    private const int ServerId = 902;
    /// <summary>
    /// Upper bound for each Until wait.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    /// <summary>
    /// One shared client, with a 5 s limit on each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// A port with the next two free too, for the service and its two workers.
    /// </summary>
    private static int FreePorts()
    {
        // Starts at a random port in [20000, 40000) and steps by 3 so that a rejected block is
        // skipped whole. There is no upper bound, so the loop runs until some block binds.
        for (int port = 20000 + Random.Shared.Next(20000); ; port += 3)
        {
            try
            {
                var listeners = Enumerable.Range(port, 3).Select(p => new TcpListener(IPAddress.Loopback, p)).ToList();
                // Start throws a SocketException on a port already in use, which moves the loop on
                // to the next block.
                listeners.ForEach(l => l.Start());
                listeners.ForEach(l => l.Stop());
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    /// <summary>
    /// The live workers of a service: processes whose arguments are "port servicePid".
    /// </summary>
    private static Dictionary<int, int> Workers(int servicePid)
    {
        var workers = new Dictionary<int, int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                // cmdline is NUL-separated and ends with a NUL. For example, "AipGateway\0 20001\0
                // 12345\0" splits into ["AipGateway", "20001", "12345", ""], so args[1] is the
                // port and args[2] the service pid.
                string[] args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                // In stat the state letter follows the closing parenthesis of the name, so ") Z "
                // marks a zombie, which is killed but not yet reaped, and it is left out.
                if (args.Length >= 3 && args[2] == servicePid.ToString() && !File.ReadAllText(Path.Combine(dir, "stat")).Contains(") Z "))
                {
                    // Keyed by port with the pid taken from the directory name, so a later process
                    // on the same port overwrites an earlier one.
                    workers[int.Parse(args[1])] = int.Parse(Path.GetFileName(dir));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
            }
        }
        return workers;
    }

    private static async Task<HttpStatusCode?> Status(int port, string route)
    {
        try
        {
            // Any status counts as an answer, not only success.
            return (await Http.GetAsync($"http://localhost:{port}/api/aip/{route}")).StatusCode;
        }
        catch (HttpRequestException)
        {
            // null means nothing accepted the connection, for example a worker not yet listening.
            return null;
        }
    }

    private static async Task Until(Func<Task<bool>> condition, string what)
    {
        var watch = Stopwatch.StartNew();
        // The condition is checked before any wait. Polling every 250 ms within 30 s allows about
        // 120 tries before the assertion fails.
        while (!await condition())
        {
            Assert.True(watch.Elapsed < Patience, $"{what} within {Patience.TotalSeconds} s");
            await Task.Delay(250);
        }
    }

    [Fact]
    public async Task ServiceRunsAndRestartsItsWorkers()
    {
        int port = FreePorts();
        string mipData = TestHost.NewMipData();
        // Eight hex characters from a new GUID prefix every id written below, so the cleanup can
        // match them with LIKE run%.
        string run = Guid.NewGuid().ToString("N")[..8];
        TestHost.WriteTenant(mipData, [($"{run}-l1", "Public"), ($"{run}-l2", "General")], [($"{run}-t1", "View Only")]);
        // Bindings 2 matches the two worker ports, port+1 and port+2, that the test probes next to
        // the service's port.
        TestHost.Execute(
            "INSERT INTO TB_AIP_CONFIG (AipServerId, ConfigKey, ConfigValue) VALUES (@id, 'Port', @port), (@id, 'Bindings', '2'), (@id, 'MipData', @mipData)",
            new { id = ServerId, port = port.ToString(), mipData });
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "AipGateway")) { RedirectStandardOutput = true };
        start.Environment["Id"] = ServerId.ToString();
        Process service = Process.Start(start)!;
        // The empty handler together with BeginOutputReadLine keeps draining the redirected
        // output, so the child never blocks on a full pipe.
        service.OutputDataReceived += (_, _) => { };
        service.BeginOutputReadLine();
        try
        {
            int[] ports = [port, port + 1, port + 2];
            // Succeeds only when all three ports answer labels with 200 in the same round.
            await Until(async () => (await Task.WhenAll(ports.Select(p => Status(p, "labels")))).All(s => s == HttpStatusCode.OK), "all three ports answer");
            foreach (int p in ports)
            {
                Assert.Equal(HttpStatusCode.OK, await Status(p, "policies"));
                Assert.Equal(HttpStatusCode.OK, await Status(p, "protections"));
            }
            var labels = await Http.GetFromJsonAsync<List<AipLabel>>($"http://localhost:{port + 2}/api/aip/labels");
            // The labels come from a worker port, in the order they were written to tenant.json.
            Assert.Equal(["Public", "General"], labels!.Select(l => l.Name));

            var download = await Http.PostAsync($"http://localhost:{port + 1}/api/aip/download", null);
            var reply = await download.Content.ReadFromJsonAsync<GeneralResponse>();
            // The download is posted with no body, and afterwards exactly the two labels from this
            // run's tenant.json are in TB_AIP_LABEL.
            Assert.Equal((0, 5), (reply!.errorCode, reply.effectCount));
            Assert.Equal(2, TestHost.Query<int>("SELECT COUNT(*) FROM TB_AIP_LABEL WHERE LabelGuid LIKE @run", new { run = run + "%" }).Single());

            // A worker killed with SIGKILL is replaced on its port by one that watches the same service.
            int killed = Workers(service.Id)[port + 1];
            Process.GetProcessById(killed).Kill();
            // GetValueOrDefault gives 0 while no worker holds the port, so the wait also needs
            // that port to answer labels with 200.
            await Until(async () => Workers(service.Id).GetValueOrDefault(port + 1) is int pid && pid != killed
                && await Status(port + 1, "labels") == HttpStatusCode.OK, "the worker is replaced");

            // With tenant.json gone, the service's own port answers labels with a 500 problem
            // reply.
            File.Delete(Path.Combine(mipData, "tenant.json"));
            var failed = await Http.GetAsync($"http://localhost:{port}/api/aip/labels");
            Assert.Equal((HttpStatusCode.InternalServerError, "application/problem+json"), (failed.StatusCode, failed.Content.Headers.ContentType?.MediaType));

            // Workers end by themselves once the service is killed.
            service.Kill();
            // service.Id stays readable after the kill, so /proc can still be searched for workers
            // pointing at it.
            await Until(() => Task.FromResult(Workers(service.Id).Count == 0), "the workers end");
        }
        finally
        {
            // Kills any workers still alive before the service, whether or not the test failed.
            foreach (int pid in Workers(service.Id).Values)
            {
                Process.GetProcessById(pid).Kill();
            }
            service.Kill();
            // Deletes this server's config rows and every label, policy and protection row
            // carrying this run's prefix.
            TestHost.Execute("DELETE FROM TB_AIP_CONFIG WHERE AipServerId = @id; DELETE FROM TB_AIP_LABEL WHERE LabelGuid LIKE @run; " +
                "DELETE FROM TB_AIP_POLICY WHERE PolicyGuid LIKE @run; DELETE FROM TB_AIP_PROTECTION WHERE ProtectionGuid LIKE @run",
                new { id = ServerId, run = run + "%" });
        }
    }
}
