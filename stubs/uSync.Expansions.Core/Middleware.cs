// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the middleware that lets the receive API read a request body more than once.
using Microsoft.AspNetCore.Http;

namespace uSync.Expansions.Core;

/// <summary>Buffers the request body, so the HMAC check can read it and the action can read it again.</summary>
public class uSyncCompleteBufferMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        context.Request.EnableBuffering();
        await next(context);
    }
}
