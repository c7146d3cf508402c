/*
 * Controller base whose PerformAsync overloads read the user that the middlewares stored in
 * HttpContext.Items and hand parts of it to the action, run through the inherited PerformAsync.
 * One overload passes the IDs of every business the user has a role in plus the staff flag, and
 * another passes the user alone. The last two require exactly one X-Business-Id header naming a
 * business in the user's RoleByBusiness. They pass that GUID and, in the last overload, the role
 * string stored for it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Melrinix.X.Auth.Contracts;

namespace Melrinix.X.Common.RESTAPI.Auth.Controllers;

public abstract class BaseController : Melrinix.X.Common.RESTAPI.Controllers.BaseController
{
    protected BaseController(ILogger logger) : base(logger)
    {
    }

    protected async Task<ActionResult> PerformAsync(Func<Guid[], bool, Task<ActionResult>> task)
    {
        var user = HttpContext.Items["User"] as UserModel;
        if (user == null)
            return Unauthorized();

        // Only the keys are used, so a user with no business roles gets an empty array rather than
        // a refusal.
        var businessIds = user.RoleByBusiness.Keys.ToArray();

        return await base.PerformAsync(async () => { return await task(businessIds, user.IsMelrinixStaff).ConfigureAwait(false); }).ConfigureAwait(false);
    }
    
    
    protected async Task<ActionResult> PerformAsync(Func<UserModel,Task<ActionResult>> task)
    {
        var user = HttpContext.Items["User"] as UserModel;
        if (user == null)
            return Unauthorized();

        return await base.PerformAsync(async () => { return await task(user).ConfigureAwait(false); }).ConfigureAwait(false);
    }

    protected async Task<ActionResult> PerformAsync(Func<UserModel,Guid, Task<ActionResult>> task)
    {
        // A missing user gets a bare 401 before the header is read, so header errors are reported
        // only for known users.
        var user = HttpContext.Items["User"] as UserModel;
        if (user == null)
            return Unauthorized();

        // When the header is absent, TryGetValue leaves an empty StringValues, so the Count check
        // below reports it as not provided.
        HttpContext.Request.Headers.TryGetValue("X-Business-Id", out var businessIdHeaders);
        if (businessIdHeaders.Count == 0)
            return Unauthorized("BusinessId Is not Provided");
        // Repeated headers arrive as separate values and are refused here; a single comma-joined
        // value such as "a,b" stays one value and fails the GUID parse instead.
        if (businessIdHeaders.Count > 1)
            return Unauthorized("More than one BusinessIds are provided in the header");
        if (!Guid.TryParse(businessIdHeaders[0], out var businessId))
            return Unauthorized("BusinessId is not a valid Guid");

        // Every failure here, including a business the user has no role in, is answered with 401
        // and a message rather than 403.
        if (!user.RoleByBusiness.ContainsKey(businessId)) 
            return Unauthorized("You do not have the authority to modify this business's data");

        return await base.PerformAsync(async ()=> { return await task(user, businessId).ConfigureAwait(false); }).ConfigureAwait(false);
    }
    
    protected async Task<ActionResult> PerformAsync(Func<UserModel,Guid, string, Task<ActionResult>> task)
    {
        var user = HttpContext.Items["User"] as UserModel;
        if (user == null)
            return Unauthorized();

        HttpContext.Request.Headers.TryGetValue("X-Business-Id", out var businessIdHeaders);
        if (businessIdHeaders.Count == 0)
            return Unauthorized("BusinessId Is not Provided");
        if (businessIdHeaders.Count > 1)
            return Unauthorized("More than one BusinessIds are provided in the header");
        if (!Guid.TryParse(businessIdHeaders[0], out var businessId))
            return Unauthorized("BusinessId is not a valid Guid");

        if (!user.RoleByBusiness.ContainsKey(businessId)) 
            return Unauthorized("You do not have the authority to modify this business's data");

        // The ContainsKey check above guarantees that this RoleByBusiness lookup finds the role.
        return await base.PerformAsync(async ()=> { return await task(user, businessId, user.RoleByBusiness[businessId]).ConfigureAwait(false); }).ConfigureAwait(false);
    }
}
