using AipGateway.API.Services.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace AipGateway.API.Controllers;

/// <summary>
/// The protection service's labels, policies and templates, and their sync into the database.
/// </summary>
[ApiController]
[Route("api/aip")]
public class AipController : BaseModule
{
    private readonly IApiAipService _apiAipService;

    public AipController(IApiAipService apiAipService)
    {
        _apiAipService = apiAipService;
    }

    [HttpGet("labels")]
    public Task<IResult> GetLabels()
    {
        // Each action runs inside CreateResponseAsync, so an exception from the service becomes a
        // mapped error reply instead of escaping the controller.
        return CreateResponseAsync(async () => Results.Ok(await _apiAipService.GetLabels()));
    }

    [HttpGet("policies")]
    public Task<IResult> GetPolicies()
    {
        return CreateResponseAsync(async () => Results.Ok(await _apiAipService.GetPolicies()));
    }

    [HttpGet("protections")]
    public Task<IResult> GetProtections()
    {
        return CreateResponseAsync(async () => Results.Ok(await _apiAipService.GetProtections()));
    }

    /// <summary>
    /// POST because this call writes: it syncs labels, policies and templates into the database.
    /// </summary>
    [HttpPost("download")]
    public Task<IResult> DownloadAipInfo()
    {
        return CreateResponseAsync(async () => Results.Ok(await _apiAipService.DownloadAipInfo()));
    }
}
