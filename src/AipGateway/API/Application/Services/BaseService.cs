using AipGateway.AIP.Service.Services.Interfaces;

namespace AipGateway.API.Application.Services
{
    /// <summary>
    /// Base of the API services, which work through the file service.
    /// </summary>
    public class BaseService
    {
        protected readonly IAipFileService _fileService;

        public BaseService(IAipFileService fileService)
        {
            _fileService = fileService;
        }
    }
}
