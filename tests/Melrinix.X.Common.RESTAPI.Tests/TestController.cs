/*
 * Endpoints under /test that return exactly what each PerformAsync form passes in (the user, the
 * business ids and staff flag, the header's business id, or the business role), so tests can read
 * those values back. Two endpoints are gated by role attributes and one throws.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Melrinix.X.Auth.Contracts;
using Melrinix.X.Common.RESTAPI.Attributes;
using Melrinix.X.Common.RESTAPI.Auth.Controllers;

namespace Melrinix.X.Common.RESTAPI.Tests;

[Route("test")]
public class TestController : BaseController
{
    public TestController(ILogger<TestController> logger) : base(logger)
    {
    }

    [HttpGet("me")]
    public Task<ActionResult> Me() => PerformAsync(user => Task.FromResult<ActionResult>(Ok(user)));

    [HttpGet("businesses")]
    public Task<ActionResult> Businesses() =>
        PerformAsync((Guid[] ids, bool staff) => Task.FromResult<ActionResult>(Ok(new { ids, staff })));

    [HttpGet("business")]
    public Task<ActionResult> Business() =>
        PerformAsync((UserModel user, Guid businessId) => Task.FromResult<ActionResult>(Ok(businessId)));

    [HttpGet("role")]
    public Task<ActionResult> Role() =>
        PerformAsync((user, businessId, role) => Task.FromResult<ActionResult>(Ok(role)));

    [HttpGet("overlord"), OverlordAuthorize]
    public ActionResult Overlord() => Ok();

    [HttpGet("staff"), MelrinixStaffAuthorize]
    public ActionResult Staff() => Ok();

    /// <summary>
    /// Throws inside the wrapper; the tests expect a 500 with a message body, even when no token is
    /// sent.
    /// </summary>
    [HttpGet("fail")]
    public Task<ActionResult> Fail() => PerformAsync(() => throw new InvalidOperationException("failed"));
}
