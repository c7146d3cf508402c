/*
 * Base for API controllers: each action runs through one wrapper that turns any exception into a
 * logged 500 with a fixed JSON body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Melrinix.X.Common.RESTAPI.Controllers;

public abstract class BaseController : ControllerBase
{
    private readonly ILogger _logger;

    protected BaseController(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Wraps every action: an exception it throws is logged and answered with 500.
    /// </summary>
    protected async Task<ActionResult> PerformAsync(Func<Task<ActionResult>> task)
    {
        try
        {
            // Awaiting inside the try catches a faulted task as well as a synchronous throw from
            // the delegate.
            return await task().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The action failed.");
            return new ObjectResult(new { message = "Internal Server Error" })
            {
                StatusCode = StatusCodes.Status500InternalServerError
            };
        }
    }
}
