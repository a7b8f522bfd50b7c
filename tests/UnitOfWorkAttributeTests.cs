/*
 * Drives the unit-of-work filter's OnActionExecuted directly with a hand-built action context
 * whose request services come from RecordingDriver, after a write for the key main has been
 * opened. It then checks the driver's recorded calls. The expected calls are a commit for each
 * success result listed and a rollback for a bad request or no result. A skip attribute that names
 * main or no key leaves the transaction open, and a commit that throws becomes an
 * ApiFatalException with the translated general message.
 */
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Data.Attributes;
using Jalvavik.Api.Data.Filter;
using Jalvavik.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Data.Tests;

public class UnitOfWorkAttributeTests
{
    private readonly RecordingDriver _driver = new();

    /// <summary>
    /// Ends an action of a request that has a write open, with the filter for the key "main".
    /// </summary>
    private void EndAction(IActionResult? result, params object[] metadata)
    {
        var services = _driver.Scope();
        // Opens the write that the filter has to close, which gives the expected "begin main
        // write".
        services.GetRequiredKeyedService<IUnitOfWork<TestTransaction>>("main").GetActiveTransaction();
        var actionContext = new ActionContext(new DefaultHttpContext { RequestServices = services },
            new RouteData(), new ActionDescriptor { EndpointMetadata = metadata });

        // The filter reads any SkipUnitOfWork attributes from the EndpointMetadata passed to
        // EndAction.
        new UnitOfWorkAttribute<TestTransaction>("main").OnActionExecuted(
            new ActionExecutedContext(actionContext, [], new object()) { Result = result });
    }

    /// <summary>
    /// Null stands for an action that set no result.
    /// </summary>
    public static TheoryData<IActionResult?, string> Results => new()
    {
        { new OkObjectResult(1), "commit main" },
        { new ObjectResult(1), "commit main" },
        { new OkResult(), "commit main" },
        { new JsonResult(1), "commit main" },
        { new BadRequestObjectResult("bad"), "rollback main" },
        { null, "rollback main" },
    };

    [Theory]
    [MemberData(nameof(Results))]
    public void CommitsForSuccessAndRollsBackOtherwise(IActionResult? result, string closing)
    {
        EndAction(result);
        Assert.Equal(["begin main write", closing], _driver.Calls);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("main", true)]
    [InlineData("other", false)]
    public void SkipLeavesItsKeysTransactionOpen(string? skippedKey, bool leftOpen)
    {
        EndAction(new OkObjectResult(1), new SkipUnitOfWorkAttribute(skippedKey));
        Assert.Equal(leftOpen ? ["begin main write"] : ["begin main write", "commit main"], _driver.Calls);
    }

    [Fact]
    public void FailedCommitThrowsFatal()
    {
        _driver.FailCommit = true;
        var exception = Assert.Throws<ApiFatalException>(() => EndAction(new OkObjectResult(1)));
        Assert.Equal(TranslatorExtension.Translate("General.Fatal"), exception.Message);
    }

    [Fact]
    public void RefusesEmptyKey()
    {
        Assert.Throws<ArgumentException>(() => new UnitOfWorkAttribute<TestTransaction>(""));
    }
}
