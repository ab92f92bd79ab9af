/*
 * Extension methods on Results.Extensions that turn an ErrorResponseModel into a problem-details
 * result with a fixed status of 500 or 401. They copy the detail messages to Title and Detail and
 * the reference code to both Instance and Type.
 */
using AipGateway.API.Domain.Models;
using Microsoft.AspNetCore.Mvc;

namespace AipGateway.API.Controllers;

public static class ResultExtensions
{
    public static IResult InternalServerProblem(this IResultExtensions resultExtensions, ErrorResponseModel errorResponseModel)
    {
        // The null-conditional reads mean a null model or a null Result yields a problem that has
        // only its status set.
        return Results.Problem(new ProblemDetails()
        {
            Status = StatusCodes.Status500InternalServerError,
            Title = errorResponseModel?.Result?.ExceptionMessage,
            Detail = errorResponseModel?.Result?.ExceptionMessageDetail,
            Instance = errorResponseModel?.Result?.ReferenceErrorCode,
            Type = errorResponseModel?.Result?.ReferenceErrorCode
        });
    }
    
    public static IResult UnAuthorizedProblem(this IResultExtensions resultExtensions, ErrorResponseModel errorResponseModel)
    {
        return Results.Problem(new ProblemDetails()
        {
            Status = StatusCodes.Status401Unauthorized,
            Title = errorResponseModel?.Result?.ExceptionMessage,
            Detail = errorResponseModel?.Result?.ExceptionMessageDetail,
            Instance = errorResponseModel?.Result?.ReferenceErrorCode,
            Type = errorResponseModel?.Result?.ReferenceErrorCode
        });
    }
}
