/*
 * First auth stage: takes a token from the Authorization header, or else from the access_token
 * cookie, and stores it under "Token" for UserInjectorMiddleware.
 */
using Microsoft.AspNetCore.Http;

namespace Melrinix.X.Common.RESTAPI.Middlewares;

public class BasicTokenMiddleware
{
    private readonly RequestDelegate _next;

    public BasicTokenMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public virtual async Task Invoke(HttpContext context)
    {
        // Takes the last space-separated part, so "Bearer abc" gives "abc" and a value without
        // spaces is used whole.
        var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();
        if (token == null)
            context.Request.Cookies.TryGetValue("access_token", out token);

        if (token != null)
            AttachTokenToContext(context, token);

        await _next(context).ConfigureAwait(false);
    }

    public virtual void AttachTokenToContext(HttpContext context, string token)
    {
        try
        {
            // If Add throws, for example because the key is already present, the earlier value
            // stays and the request continues.
            context.Items.Add("Token", token);
        }
        catch
        {
            // ignore
        }
    }
}
