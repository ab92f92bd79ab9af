using AipDatabase.AIP.Service.Infrastructures;
using AipGateway.AIP.Service.Services.Interfaces;
using AipGateway.API.Domain.Entities;
using AipGateway.API.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AipGateway.Tests;

/// <summary>
/// Against the MariaDB database that the schema made; each test removes the rows it wrote.
/// </summary>
public class AipDbRepositoryTests
{
    /// <summary>
    /// Prefix of this run's GUIDs and names, so the cleanup deletes only rows written here even
    /// when other runs share the database.
    /// </summary>
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];

    private static IAipDbRepository Repository(string id)
    {
        var configuration = TestHost.Configuration(id);
        return new AipDbRepository(new DatabaseFactory(configuration), configuration);
    }

    [Fact]
    public void SyncInsertsThenUpdatesAndKeepsRowsNoLongerServed()
    {
        string mipData = TestHost.NewMipData();
        string l1 = $"{Run}-l1", l2 = $"{Run}-l2", t1 = $"{Run}-t1";
        try
        {
            // Two labels and one template in the tenant file.
            TestHost.WriteTenant(mipData, [(l1, "Public"), (l2, "General")], [(t1, "View Only")]);
            IAipFileService service = TestHost.Build(TestHost.Settings(mipData)).Services.GetRequiredService<IAipFileService>();

            // 2 labels + 2 policies + 1 template = 5 rows inserted.
            Assert.Equal(5, service.DownloadAipFileInformations());
            var labels = TestHost.Query<TbAipLabel>("SELECT * FROM TB_AIP_LABEL WHERE LabelGuid LIKE @run ORDER BY LabelGuid", new { run = Run + "%" });
            // Ordered by GUID, so "-l1" (Public) comes before "-l2" (General).
            Assert.Equal(["Public", "General"], labels.Select(l => l.LabelName));
            Assert.All(labels, l => Assert.True(l.UseYn));
            Assert.Equal(2, TestHost.Query<int>("SELECT COUNT(*) FROM TB_AIP_POLICY WHERE PolicyGuid LIKE @run", new { run = Run + "%" }).Single());
            Assert.Equal("View Only description", TestHost.Query<string>("SELECT ProtectionDesc FROM TB_AIP_PROTECTION WHERE ProtectionGuid = @t1", new { t1 }).Single());

            // l1 is renamed and l2 dropped; l1 should be updated in place and l2's row kept.
            TestHost.WriteTenant(mipData, [(l1, "Public Renamed")], [(t1, "View Only")]);
            service.DownloadAipFileInformations();

            var after = TestHost.Query<TbAipLabel>("SELECT * FROM TB_AIP_LABEL WHERE LabelGuid LIKE @run ORDER BY LabelGuid", new { run = Run + "%" });
            Assert.Equal(["Public Renamed", "General"], after.Select(l => l.LabelName));
            // The same LabelIds show that the rows were updated, not inserted again.
            Assert.Equal(labels.Select(l => l.LabelId), after.Select(l => l.LabelId));
            Assert.Equal("Public Renamed", TestHost.Query<string>("SELECT PolicyName FROM TB_AIP_POLICY WHERE PolicyGuid = @l1", new { l1 }).Single());
            // Still one template row, since the template was unchanged.
            Assert.Equal(1, TestHost.Query<int>("SELECT COUNT(*) FROM TB_AIP_PROTECTION WHERE ProtectionGuid LIKE @run", new { run = Run + "%" }).Single());
        }
        finally
        {
            TestHost.Execute("DELETE FROM TB_AIP_LABEL WHERE LabelGuid LIKE @run; DELETE FROM TB_AIP_POLICY WHERE PolicyGuid LIKE @run; DELETE FROM TB_AIP_PROTECTION WHERE ProtectionGuid LIKE @run", new { run = Run + "%" });
        }
    }

    [Fact]
    public async Task EmptyListsWriteNothing()
    {
        IAipDbRepository repository = Repository("1");

        // Empty lists reach the database with no statement run.
        Assert.Equal(0, await repository.InsertAipLabels([]));
        Assert.Equal(0, await repository.UpdateAipTemplates([]));
    }

    [Fact]
    public async Task ServerValuesWinOverSharedOnes()
    {
        try
        {
            // Server 901 has rows of its own only for Bindings and MipData.
            TestHost.Execute("INSERT INTO TB_AIP_CONFIG (AipServerId, ConfigKey, ConfigValue) VALUES (901, 'Bindings', '7'), (901, 'MipData', '/srv/mip')");
            // 901 has no Port row, so its Port must come from the shared rows.
            string sharedPort = TestHost.Query<string>("SELECT ConfigValue FROM TB_AIP_CONFIG WHERE AipServerId = 0 AND ConfigKey = 'Port'").Single();

            var own = await Repository("901").LoadAipConfig();
            Assert.Equal((7, "/srv/mip", int.Parse(sharedPort)), (own.Bindings, own.MipData, own.Port));

            // A server id that is no number is server 1, which has no rows of its own here.
            var shared = await Repository("abc").LoadAipConfig();
            Assert.NotEqual("/srv/mip", shared.MipData);
        }
        finally
        {
            TestHost.Execute("DELETE FROM TB_AIP_CONFIG WHERE AipServerId = 901");
        }
    }

    [Fact]
    public async Task LinkedKeysOnlyWhereKeyServerAndSystemAreInUse()
    {
        try
        {
            // One system in use and one not.
            TestHost.Execute("INSERT INTO TB_LINKED_SYSTEM (SystemName, UseYn) VALUES (@run, 1), (@off, 0)", new { run = Run, off = Run + "-off" });
            TestHost.Execute(
                "INSERT INTO TB_LINKED_SERVER (SystemId, ServerIpAddr, ServerDesc, UseYn) " +
                "SELECT SystemId, 'localhost', SystemName, 1 FROM TB_LINKED_SYSTEM WHERE SystemName LIKE @run", new { run = Run + "%" });
            // Each server gets a key in use; the server in the system in use also gets a key not
            // in use, so only one key passes all three filters.
            TestHost.Execute(
                "INSERT INTO TB_LINKED_API_KEY (ServerId, ApiKey, policyLookupYn, UseYn) " +
                "SELECT ServerId, CONCAT(ServerDesc, '-key'), 1, 1 FROM TB_LINKED_SERVER WHERE ServerDesc LIKE @run " +
                "UNION ALL SELECT ServerId, CONCAT(ServerDesc, '-unused'), 1, 0 FROM TB_LINKED_SERVER WHERE ServerDesc = @run", new { run = Run + "%" });
            TestHost.Execute(
                "INSERT INTO TB_LINKED_DECRYPT_KEY (ServerId, DecryptKey, UseYn) " +
                "SELECT ServerId, CONCAT(ServerDesc, '-key'), 1 FROM TB_LINKED_SERVER WHERE ServerDesc LIKE @run", new { run = Run + "%" });
            IAipDbRepository repository = Repository("1");

            var apiKey = Assert.Single(await repository.LoadLinkedApiKeys(), k => k.ApiKey!.StartsWith(Run));
            // applyLabelYn is not set by the insert and reads false.
            Assert.Equal((Run + "-key", Run, "localhost", true, false), (apiKey.ApiKey, apiKey.SystemName, apiKey.ServerIpAddr, apiKey.policyLookupYn, apiKey.applyLabelYn));
            var decryptKey = Assert.Single(await repository.LoadLinkedDecryptKeys(), k => k.DecryptKey!.StartsWith(Run));
            // The decrypt key hangs off the same server as the API key.
            Assert.Equal((Run + "-key", apiKey.ServerId), (decryptKey.DecryptKey, decryptKey.ServerId));
        }
        finally
        {
            TestHost.Execute(
                "DELETE FROM TB_LINKED_API_KEY WHERE ApiKey LIKE @run; DELETE FROM TB_LINKED_DECRYPT_KEY WHERE DecryptKey LIKE @run; " +
                "DELETE FROM TB_LINKED_SERVER WHERE ServerDesc LIKE @run; DELETE FROM TB_LINKED_SYSTEM WHERE SystemName LIKE @run", new { run = Run + "%" });
        }
    }
}
