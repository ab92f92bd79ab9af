using AipGateway.AIP;
using AipGateway.API.Domain.Models.Response;

namespace AipGateway.API.Services.Interfaces
{
    /// <summary>
    /// The API's view of the protection service: its labels, policies and templates, and their
    /// sync into the database.
    /// </summary>
    public interface IApiAipService
    {
        Task<GeneralResponse> DownloadAipInfo();

        Task<List<AipLabel>> GetLabels();

        Task<List<AipLabel>> GetPolicies();

        Task<List<AipTemplate>> GetProtections();
    }
}
