using Microsoft.AspNetCore.Mvc;
using Melrinix.X.Auth.Contracts;
using Melrinix.X.Common.RESTAPI.Attributes;
using Melrinix.X.Common.RESTAPI.Auth.Controllers;

namespace Example.Controllers;

[ApiController]
[Route("account")]
public class AccountController : BaseController
{
    private readonly ITokenService _tokenService;

    public AccountController(ITokenService tokenService, ILogger<AccountController> logger) : base(logger)
    {
        _tokenService = tokenService;
    }

    [HttpGet("me")]
    public Task<ActionResult> Me() => PerformAsync(user => Task.FromResult<ActionResult>(Ok(user)));

    [HttpGet("businesses")]
    public Task<ActionResult> Businesses() => PerformAsync((Guid[] businessIds, bool isStaff) =>
        Task.FromResult<ActionResult>(Ok(new { businessIds, isStaff })));

    [HttpGet("business")]
    public Task<ActionResult> Business() => PerformAsync((UserModel user, Guid businessId) =>
        Task.FromResult<ActionResult>(Ok(new { user.Id, businessId })));

    [HttpGet("business/role")]
    public Task<ActionResult> BusinessRole() => PerformAsync((user, businessId, role) =>
        Task.FromResult<ActionResult>(Ok(new { businessId, role })));

    [HttpGet("overlord"), OverlordAuthorize]
    public ActionResult Overlord() => Ok(new { message = "Hello, overlord" });

    [HttpGet("staff"), MelrinixStaffAuthorize]
    public ActionResult Staff() => Ok(new { message = "Hello, staff" });

    /// <summary>
    /// Revokes the request's pair: the access token it came with and the refresh token in the body.
    /// </summary>
    [HttpPost("logout")]
    public Task<ActionResult> Logout(TokenPair body) => PerformAsync(user =>
    {
        _tokenService.AddDeprecatedToken(DateTimeOffset.UtcNow,
            new TokenPair { AccessToken = HttpContext.Items["Token"] as string, RefreshToken = body.RefreshToken });
        return Task.FromResult<ActionResult>(NoContent());
    });

    /// <summary>
    /// Like logout, takes the access token the request came with (it may have expired), so the
    /// token middleware has fetched the settings before the pair is checked.
    /// </summary>
    [HttpPost("refresh-check")]
    public Task<ActionResult> RefreshCheck(TokenPair body) => PerformAsync(() =>
        Task.FromResult<ActionResult>(Ok(new
        {
            isSinglePair = _tokenService.AreTokensSinglePair((string)HttpContext.Items["Token"]!, body.RefreshToken!),
            isRevoked = _tokenService.IsRefreshTokenDeprecated(body.RefreshToken!)
        })));
}
