/*
 * Turns exceptions thrown by controller action bodies into HTTP results, so derived controllers
 * wrap their work in CreateResponse or CreateResponseAsync instead of writing their own try/catch.
 * Each wrapper runs the given delegate and returns its IResult untouched on success. On failure it
 * picks a catch clause by exception type and builds an ErrorResponseModel. It then returns either
 * a 400, 404, 422 or 409 result carrying that model, or a 500 problem built by
 * ResultExtensions.InternalServerProblem. The async wrapper also catches ApiException first and
 * answers it with the smaller ApiErrorResponseModel. No state is kept between calls.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using AipGateway.API.Domain.Exceptions;
using AipGateway.API.Domain.Models;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Annotations;

namespace AipGateway.API.Controllers;

/// <summary>
/// Controller base class with no fields; derived controllers inherit the two response wrappers as
/// protected helpers.
/// </summary>
public class BaseModule : ControllerBase
{
    /// <summary>
    /// Synchronous wrapper. C# tries catch clauses top to bottom, so DbUpdateException,
    /// ClientException and ValidationException must come before the general Exception clause that
    /// takes everything else.
    /// </summary>
    protected IResult CreateResponse(Func<IResult> function)
    {
        try
        {
            // Only exceptions thrown while the delegate runs are mapped; a returned IResult passes
            // through unchanged, even an error result the delegate built itself.
            return function();
        }
        catch (DbUpdateException dex)
        {
            // InternalServerProblem reads only the Result detail fields. The client therefore gets
            // a 500 with dex.Message as its title and the inner exception's message as its detail,
            // and the BadRequest StatusCode set on the model is not sent.
            return Results.Extensions.InternalServerProblem(new ErrorResponseModel
            {
                Message = dex.InnerException?.Message ?? dex.Message,
                Result = new ErrorDetailResponseModel
                {
                    ExceptionMessage = dex.Message,
                    StackTrace = dex.StackTrace,
                    ExceptionMessageDetail = dex.InnerException?.Message,
                    ReferenceErrorCode = dex.HResult.ToString(),
                    ValidationErrors = null
                },
                InternalResults = null,
                StatusCode = HttpStatusCode.BadRequest,
                Success = false
            });
        }
        catch (ClientException cex)
        {
            // The model's StatusCode falls back to InternalServerError when the exception carries
            // none, matching the default branch below; InternalResults passes on whatever results
            // the exception holds.
            var responseModel = new ErrorResponseModel()
            {
                Message = cex.ExceptionMessage,
                InternalResults = cex.Results,
                Result = new ErrorDetailResponseModel()
                {
                    ExceptionMessage = cex.Message,
                    StackTrace = cex.StackTrace,
                    ExceptionMessageDetail = cex.InnerException?.Message,
                    ReferenceErrorCode = cex.HResult.ToString(),
                    ValidationErrors = null
                },
                StatusCode = cex.StatusCode ?? HttpStatusCode.InternalServerError,
                Success = false
            };
            // Maps the exception's own status onto the response. For example, NotModified becomes
            // a 409 Conflict, while null or an unlisted code such as Forbidden takes the default
            // branch and is sent as a 500 problem without the model's Message or InternalResults.
            return cex.StatusCode switch
            {
                HttpStatusCode.BadRequest => Results.BadRequest(responseModel),
                HttpStatusCode.NotFound => Results.NotFound(responseModel),
                HttpStatusCode.UnprocessableEntity => Results.UnprocessableEntity(responseModel),
                HttpStatusCode.NotModified => Results.Conflict(responseModel),
                _ => Results.Extensions.InternalServerProblem(responseModel)
            };
        }
        catch (AipGateway.API.Domain.Exceptions.ValidationException vex)
        {
            // Errors and the message are vex's own, or else those of an inner ValidationException.
            var responseModel = new ErrorResponseModel()
            {
                Message = vex.InnerException?.Message ?? vex.Message,
                Result = new ErrorDetailResponseModel()
                {
                    ExceptionMessage = vex.InnerException?.Message ?? vex.Message,
                    ExceptionMessageDetail = vex.InnerException?.Message,
                    ReferenceErrorCode = vex.HResult.ToString(),
                    ValidationErrors = vex.Errors ?? (vex.InnerException as AipGateway.API.Domain.Exceptions.ValidationException)?.Errors
                },
                InternalResults = null,
                StatusCode = HttpStatusCode.BadRequest,
                Success = false
            };
            return Results.BadRequest(responseModel);
        }

        catch (Exception ex)
        {
            // A non-validation exception that wraps a ValidationException is still answered as a
            // 400 carrying the inner exception's errors, so wrapped validation failures keep their
            // field errors.
            if (ex.InnerException is AipGateway.API.Domain.Exceptions.ValidationException validationException)
            {
                var responseModel = new ErrorResponseModel()
                {
                    Message = ex.InnerException?.Message ?? ex.Message,
                    Result = new ErrorDetailResponseModel()
                    {
                        ExceptionMessage = ex.InnerException?.Message,
                        ExceptionMessageDetail = ex.InnerException?.Message,
                        ReferenceErrorCode = ex.HResult.ToString(),
                        ValidationErrors = (ex.InnerException as AipGateway.API.Domain.Exceptions.ValidationException)?.Errors
                    },
                    InternalResults = null,
                    StatusCode = HttpStatusCode.BadRequest,
                    Success = false
                };
                return Results.BadRequest(responseModel);
            }
            else
            {
                
                // Every other exception becomes a 500 problem. Title and Detail both come from the
                // inner exception, so one without an inner exception, such as a plain
                // InvalidOperationException, reaches the client with a null title and detail and
                // only its HResult as the reference code.
                return Results.Extensions.InternalServerProblem(new ErrorResponseModel()
                {
                    Message = ex.InnerException?.Message ?? ex.Message,
                    Result = new ErrorDetailResponseModel()
                    {
                        ExceptionMessage = ex.InnerException?.Message,
                        ExceptionMessageDetail = ex.InnerException?.Message,
                        ReferenceErrorCode = ex.HResult.ToString(),
                        ValidationErrors = null
                    },
                    InternalResults = null,
                    StatusCode = HttpStatusCode.InternalServerError,
                    Success = false
                });
            }
            
        }
    }
    
    /// <summary>
    /// Asynchronous counterpart of CreateResponse with the same mapping, plus an ApiException
    /// clause placed first so it is matched before the general handlers.
    /// </summary>
    protected async Task<IResult> CreateResponseAsync(Func<Task<IResult>> function)
    {
        try
        {
            // Awaiting inside the try is what sends exceptions from the awaited task into these
            // catch clauses; returning the task unawaited would let them escape to the caller.
            return await function();
        }
        catch (AipGateway.API.Domain.Exceptions.ApiException apiex)
        {
            // ApiException is always answered with a 400 that carries its own code and message,
            // without the ErrorResponseModel detail fields or stack trace.
            var response = new AipGateway.API.Domain.Models.ApiErrorResponseModel()
            {
                StatusCode = HttpStatusCode.BadRequest,
                errorCode = apiex.errorCode,
                Message = apiex.errorMessage
            };
            return Results.BadRequest(response);
        }
        catch (DbUpdateException dex)
        {
            // Same DbUpdateException handling as the synchronous wrapper: sent as a 500 problem
            // built from the Result detail fields only.
            return Results.Extensions.InternalServerProblem(new ErrorResponseModel()
            {
                Message = dex.InnerException?.Message ?? dex.Message,
                Result = new ErrorDetailResponseModel()
                {
                    ExceptionMessage = dex.Message,
                    StackTrace = dex.StackTrace,
                    ExceptionMessageDetail = dex.InnerException?.Message,
                    ReferenceErrorCode = dex.HResult.ToString(),
                    ValidationErrors = null
                },
                InternalResults = null,
                StatusCode = HttpStatusCode.BadRequest,
                Success = false
            });
        }
        catch (ClientException cex)
        {
            var responseModel = new ErrorResponseModel()
            {
                Message = cex.ExceptionMessage,
                InternalResults = cex.Results,
                Result = new ErrorDetailResponseModel()
                {
                    ExceptionMessage = cex.Message,
                    StackTrace = cex.StackTrace,
                    ExceptionMessageDetail = cex.InnerException?.Message,
                    ReferenceErrorCode = cex.HResult.ToString(),
                    ValidationErrors = null
                },
                StatusCode = cex.StatusCode ?? HttpStatusCode.InternalServerError,
                Success = false
            };
            // Same status mapping as the switch expression in CreateResponse; a null StatusCode
            // takes the default branch.
            switch (cex.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                    return Results.BadRequest(responseModel);
                case HttpStatusCode.NotFound:
                    return Results.NotFound(responseModel);
                    case HttpStatusCode.UnprocessableEntity:
                        return Results.UnprocessableEntity(responseModel);
                        case HttpStatusCode.NotModified:
                        return Results.Conflict(responseModel);
                default:
                    return Results.Extensions.InternalServerProblem(responseModel);
            }

        }
        catch (AipGateway.API.Domain.Exceptions.ValidationException vex)
        {
            var responseModel = new ErrorResponseModel()
            {
                Message = vex.InnerException?.Message ?? vex.Message,
                Result = new ErrorDetailResponseModel()
                {
                    ExceptionMessage = vex.InnerException?.Message ?? vex.Message,
                    ExceptionMessageDetail = vex.InnerException?.Message,
                    ReferenceErrorCode = vex.HResult.ToString(),
                    ValidationErrors = vex.Errors ?? (vex.InnerException as AipGateway.API.Domain.Exceptions.ValidationException)?.Errors
                },
                InternalResults = null,
                StatusCode = HttpStatusCode.BadRequest,
                Success = false
            };
            return Results.BadRequest(responseModel);
        }
        catch (Exception ex)
        {
            // Unwraps an inner ValidationException into a 400 in the same way CreateResponse does.
            if (ex.InnerException is AipGateway.API.Domain.Exceptions.ValidationException validationException)
            {
                var responseModel = new ErrorResponseModel()
                {
                    Message = ex.InnerException?.Message ?? ex.Message,
                    Result = new ErrorDetailResponseModel()
                    {
                        ExceptionMessage = ex.InnerException?.Message,
                        ExceptionMessageDetail = ex.InnerException?.Message,
                        ReferenceErrorCode = ex.HResult.ToString(),
                        ValidationErrors = (ex.InnerException as AipGateway.API.Domain.Exceptions.ValidationException)?.Errors
                    },
                    InternalResults = null,
                    StatusCode = HttpStatusCode.BadRequest,
                    Success = false
                };
                return Results.BadRequest(responseModel);
            }
            else
            {
                
                return Results.Extensions.InternalServerProblem(new ErrorResponseModel()
                {
                    Message = ex.InnerException?.Message ?? ex.Message,
                    Result = new ErrorDetailResponseModel()
                    {
                        ExceptionMessage = ex.InnerException?.Message,
                        ExceptionMessageDetail = ex.InnerException?.Message,
                        ReferenceErrorCode = ex.HResult.ToString(),
                        ValidationErrors = null
                    },
                    InternalResults = null,
                    StatusCode = HttpStatusCode.InternalServerError,
                    Success = false
                });
            }
        }
    }
}
