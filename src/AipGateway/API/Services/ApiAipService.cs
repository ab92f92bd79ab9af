/*
 * Exposes AIP data to the API layer by forwarding to the shared file service. DownloadAipInfo
 * triggers the database sync. The three Get methods query the AIP file manager directly on each
 * call and do not read the cached tables or the database. The blocking manager and service calls
 * run through Task.Run so the awaiting caller is not held on its own thread.
 */
using AipGateway.AIP;
using AipGateway.API.Application;
using AipGateway.API.Application.Configurations;
using AipGateway.AIP.Service.Services.Interfaces;
using AipGateway.API.Application.Services;
using AipGateway.API.Domain.Models.Response;
using AipGateway.API.Repositories;
using AipGateway.API.Services.Interfaces;
using Microsoft.Extensions.Options;
using static System.Net.WebRequestMethods;

namespace AipGateway.API.Services
{
    public class ApiAipService : BaseService, IApiAipService
    {
        private readonly ILogger<ApiAipService> _log;
        private readonly IAipFileService _aipFileService;

        public ApiAipService(ILogger<ApiAipService> log, IAipFileService aipFileService) : base(aipFileService)
        {
            _log = log;
            _aipFileService = aipFileService;
        }

        public async Task<GeneralResponse> DownloadAipInfo()
        {
            try
            {
                // The count is the total number of cached labels, policies and templates, not the
                // number of rows written. The sync steps swallow their own errors, so a partial
                // failure still returns errorCode 0.
                int taskCount = await Task.Run(() => _aipFileService.DownloadAipFileInformations());

                return new GeneralResponse()
                {
                    errorCode = 0,
                    errorMessage = GlobalConstants.API_RESULT_SUCCESS,
                    effectCount = taskCount,
                };

            }
            catch (Exception ex)
            {
                _log.LogError($"{ex}");
                // After logging, the exception is rethrown unchanged, so the caller receives the
                // original error.
                throw;
            }

        }

        public async Task<List<AipLabel>> GetLabels()
        {
            try
            {
                // Each call fetches a fresh list from the manager. The return type allows null, so
                // a null that the manager returns is passed through to the caller.
                return await Task.Run(() => _aipFileService.aipFileManager.SensitivityLabels());
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<AipLabel>> GetPolicies()
        {
            try
            {
                return await Task.Run(() => _aipFileService.aipFileManager.ListSensitivityLabels());
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<AipTemplate>> GetProtections()
        {
            try
            {
                return await Task.Run(() => _aipFileService.aipFileManager.GetTemplates());
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
