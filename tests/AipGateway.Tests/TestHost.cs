using System.Text.Json;
using AipDatabase.AIP.Service.Infrastructures;
using AipGateway.AIP.Service.WindowsService;
using AipGateway.API.Application.Configurations;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

// The database tests and the process test share the program's database.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AipGateway.Tests;

/// <summary>
/// What the tests share: the program as AipGatewayHost joins it, its database, and tenant files for
/// the protection SDK's stand-in.
/// </summary>
static class TestHost
{
    public static IConfiguration Configuration(string id)
    {
        return new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Id"] = id })
            .Build();
    }

    /// <summary>
    /// The program's services for these settings, registered as the service and its workers do.
    /// </summary>
    public static WebApplication Build(AipSettings aipSettings)
    {
        return AipGatewayHost.CreateBuilder(aipSettings).Build();
    }

    public static AipSettings Settings(string mipData)
    {
        return new AipSettings
        {
            SupportedFileExt = ".docx; .TXT;;",
            ProtectedFileExt = ".pdf-.ppdf;.hwp-.phwp-.x;",
            SourceFileDir = "/data/source/",
            TargetFileDir = "/data/target/",
            MipData = mipData
        };
    }

    public static int Execute(string sql, object? param = null)
    {
        using var connection = new DatabaseFactory(Configuration("1")).GetDbConnection();
        return connection.Execute(sql, param);
    }

    public static List<T> Query<T>(string sql, object? param = null)
    {
        using var connection = new DatabaseFactory(Configuration("1")).GetDbConnection();
        return connection.Query<T>(sql, param).ToList();
    }

    /// <summary>
    /// A new folder for the stand-in's tenant.json.
    /// </summary>
    public static string NewMipData()
    {
        return Directory.CreateTempSubdirectory("aipgateway-test-").FullName;
    }

    /// <summary>
    /// Writes tenant.json with labels and templates given as (id, name) pairs; each description
    /// is its name's.
    /// </summary>
    public static void WriteTenant(string mipData, (string Id, string Name)[] labels, (string Id, string Name)[] templates)
    {
        object Entries((string Id, string Name)[] items) =>
            items.Select(i => new { id = i.Id, name = i.Name, description = i.Name + " description" });
        File.WriteAllText(Path.Combine(mipData, "tenant.json"),
            JsonSerializer.Serialize(new { labels = Entries(labels), templates = Entries(templates) }));
    }
}
