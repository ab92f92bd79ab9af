/*
 * Checks how BaseModule's CreateResponse and CreateResponseAsync turn an exception into an HTTP
 * result. The nested Module opens both helpers to the tests by feeding them a delegate that fails
 * with a given exception. The theory runs one table of exceptions through both forms and compares
 * only status codes. The fact then looks inside the reply bodies, where the two forms can differ.
 */
using System.Net;
using AipGateway.API.Controllers;
using AipGateway.API.Domain.Exceptions;
using AipGateway.API.Domain.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace AipGateway.Tests;

public class BaseModuleTests
{
    /// <summary>
    /// Run throws from inside the delegate, while RunAsync returns an already faulted task, so in
    /// the async form the exception reaches the helper only through the task.
    /// </summary>
    private class Module : BaseModule
    {
        public IResult Run(Exception ex) => CreateResponse(() => throw ex);

        public Task<IResult> RunAsync(Exception ex) => CreateResponseAsync(() => Task.FromException<IResult>(ex));
    }

    /// <summary>
    /// Shared as one instance so that Assert.Same further down can show the reply carries this very
    /// dictionary.
    /// </summary>
    private static readonly Dictionary<string, string[]> Errors = new() { ["Name"] = ["required"] };

    /// <summary>
    /// Each row pairs an exception with its expected status. NotModified comes back as 409, a
    /// ClientException with no StatusCode set gives 500, and an InvalidOperationException gives 400
    /// only when its inner exception is a ValidationException.
    /// </summary>
    public static TheoryData<Exception, int> Replies => new()
    {
        { new DbUpdateException("db failed", new Exception("duplicate key")), 500 },
        { new ClientException { ExceptionMessage = "no label", StatusCode = HttpStatusCode.NotFound }, 404 },
        { new ClientException { ExceptionMessage = "unchanged", StatusCode = HttpStatusCode.NotModified }, 409 },
        { new ClientException { ExceptionMessage = "unknown" }, 500 },
        { new ValidationException("outer", new ValidationException("inner") { Errors = Errors }), 400 },
        { new InvalidOperationException("wrapped", new ValidationException("inner") { Errors = Errors }), 400 },
        { new InvalidOperationException("plain"), 500 },
    };

    [Theory]
    [MemberData(nameof(Replies))]
    public async Task EachExceptionKindGetsItsReply(Exception ex, int status)
    {
        var module = new Module();

        // Casting to IStatusCodeHttpResult compares only the status, so one row serves both forms
        // even where their result types differ.
        Assert.Equal(status, ((IStatusCodeHttpResult)module.Run(ex)).StatusCode);
        Assert.Equal(status, ((IStatusCodeHttpResult)await module.RunAsync(ex)).StatusCode);
    }

    [Fact]
    public async Task ReplyBodies()
    {
        var module = new Module();

        // Only the async form knows ApiException: a 400 with its own code; the sync form answers 500.
        var api = new ApiException { errorCode = 7, errorMessage = "bad key" };
        var apiReply = Assert.IsType<BadRequest<ApiErrorResponseModel>>(await module.RunAsync(api));
        // The tuple compares the code and the message in one assertion.
        Assert.Equal((7, "bad key"), (apiReply.Value!.errorCode, apiReply.Value.Message));
        Assert.Equal(500, ((IStatusCodeHttpResult)module.Run(api)).StatusCode);

        // A client error forwards its results and its own message.
        var client = new ClientException { ExceptionMessage = "no label", Results = 3, StatusCode = HttpStatusCode.BadRequest };
        var clientReply = Assert.IsType<BadRequest<ErrorResponseModel>>(await module.RunAsync(client));
        Assert.Equal(("no label", (object?)3), (clientReply.Value!.Message, clientReply.Value.InternalResults));

        // Validation errors come from the inner ValidationException.
        var validation = new ValidationException("outer", new ValidationException("inner") { Errors = Errors });
        var validationReply = Assert.IsType<BadRequest<ErrorResponseModel>>(module.Run(validation));
        // Assert.Same checks identity, so a copied dictionary would fail here.
        Assert.Same(Errors, validationReply.Value!.Result!.ValidationErrors);

        // A ValidationException's own errors and message reach the reply, in both forms.
        var own = new ValidationException("name missing") { Errors = Errors };
        foreach (var reply in new[] { module.Run(own), await module.RunAsync(own) })
        {
            var result = Assert.IsType<BadRequest<ErrorResponseModel>>(reply).Value!.Result!;
            Assert.Equal(("name missing", (object?)Errors), (result.ExceptionMessage, (object?)result.ValidationErrors));
        }

        // The problem reply takes its title and detail from the exception's Result part.
        var problem = Assert.IsType<ProblemHttpResult>(await module.RunAsync(new DbUpdateException("db failed", new Exception("duplicate key"))));
        // The title is the outer exception's message and the detail is the inner one's, as the two
        // constructor strings show.
        Assert.Equal(("db failed", "duplicate key"), (problem.ProblemDetails.Title, problem.ProblemDetails.Detail));
    }
}
