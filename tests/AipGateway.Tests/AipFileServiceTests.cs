using AipGateway.AIP.Service.Services.Interfaces;
using AipGateway.API.Application.Configurations;
using AipGateway.API.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AipGateway.Tests;

public class AipFileServiceTests
{
    private static IAipFileService FileService(AipSettings aipSettings)
    {
        return TestHost.Build(aipSettings).Services.GetRequiredService<IAipFileService>();
    }

    [Fact]
    public void ExtensionRules()
    {
        IAipFileService service = FileService(TestHost.Settings(TestHost.NewMipData()));

        // Plain entries, trimmed; the looked-up extension is lowercased but the configured one is not.
        Assert.Equal(".docx", service.GetSupportedFileType("Report.DOCX"));
        Assert.Null(service.GetSupportedFileType("notes.txt"));
        // Both sides of an "a-b" pair are supported; an entry with more than one '-' is skipped.
        Assert.Equal(".pdf", service.GetSupportedFileType("scan.pdf"));
        Assert.Equal(".ppdf", service.GetSupportedFileType("scan.ppdf"));
        Assert.Null(service.GetSupportedFileType("doc.hwp"));
        Assert.Null(service.GetSupportedFileType("setup.exe"));
        Assert.Null(service.GetSupportedFileType("README"));
    }

    [Fact]
    public void FileNameRules()
    {
        IAipFileService service = FileService(TestHost.Settings(TestHost.NewMipData()));

        // The request's base name with the protected file's extension: report.docx and x1.pdocx
        // give report.pdocx.
        Assert.Equal("report.pdocx", service.GetDispFileName("report.docx", "x1.pdocx"));
        // Request files resolve under the source folder and actual files under the target folder.
        Assert.Equal("/data/source/a1.docx", service.GetRequestFileName("a1.docx"));
        Assert.Equal("/data/target/a1.docx", service.GetActualFileName("a1.docx"));
    }

    [Fact]
    public void MissingExtensionSettingStopsTheService()
    {
        AipSettings aipSettings = TestHost.Settings(TestHost.NewMipData());
        aipSettings.ProtectedFileExt = null;

        // ProtectedFileExt is read when the service is built, so a null value fails on resolve,
        // not on first use.
        Assert.Throws<NullReferenceException>(() => FileService(aipSettings));
    }

    /// <summary>
    /// The tenant file is read on every call: a rewrite shows on the next call, and a deleted file
    /// throws FileNotFoundException.
    /// </summary>
    [Fact]
    public async Task ServesTheTenantFileAsItIsNow()
    {
        string mipData = TestHost.NewMipData();
        TestHost.WriteTenant(mipData, [("l1", "Public"), ("l2", "General")], [("t1", "View Only")]);
        IApiAipService api = TestHost.Build(TestHost.Settings(mipData)).Services.GetRequiredService<IApiAipService>();

        Assert.Equal(["Public", "General"], (await api.GetLabels()).Select(l => l.Name));
        // Policies carry the label names.
        Assert.Equal(["Public", "General"], (await api.GetPolicies()).Select(l => l.Name));
        Assert.Equal("View Only description", Assert.Single(await api.GetProtections()).Description);

        TestHost.WriteTenant(mipData, [("l3", "Secret")], [("t1", "View Only"), ("t2", "Edit")]);
        Assert.Equal("l3", Assert.Single(await api.GetLabels()).Id);
        Assert.Equal(2, (await api.GetProtections()).Count);

        File.Delete(Path.Combine(mipData, "tenant.json"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => api.GetLabels());
    }
}
