// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the middleware that lets the receive API read a request body more than once.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace uSync.Expansions.Core;

/// <summary>
///  Buffers the whole request body before the request goes on, so the receive API can read it
///  again (also synchronously) after model binding has read it.
/// </summary>
public class uSyncCompleteBufferMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        context.Request.EnableBuffering();
        await context.Request.Body.DrainAsync(context.RequestAborted);
        context.Request.Body.Position = 0;

        await next(context);
    }
}
