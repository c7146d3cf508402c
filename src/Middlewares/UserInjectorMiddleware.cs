/*
 * Second auth stage: resolves the stored token to a user through the request's ITokenService and
 * stores it under "User" for the filters and controllers.
 */
using Microsoft.AspNetCore.Http;
using Melrinix.X.Auth.Contracts;

namespace Melrinix.X.Common.RESTAPI.Middlewares;

public class UserInjectorMiddleware
{
    private readonly RequestDelegate _next;

    public UserInjectorMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, ITokenService tokenService)
    {
        // A null, non-string or blank token is skipped, and a null user leaves "User" unset, so
        // the filters answer 401.
        if (context.Items["Token"] is string token && !string.IsNullOrWhiteSpace(token))
        {
            var user = await tokenService.GetUserAsync(token).ConfigureAwait(false);
            if (user != null)
                context.Items["User"] = user;
        }

        await _next(context).ConfigureAwait(false);
    }
}
