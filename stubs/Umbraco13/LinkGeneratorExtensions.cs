// Stand-in for Umbraco 13's LinkGenerator extension (Umbraco.Extensions) that gave the base url of a
// back-office API controller; Umbraco 18 has no such controllers, so it answers null when nothing routes to it.
using System.Linq.Expressions;

using Microsoft.AspNetCore.Routing;

namespace Umbraco.Extensions;

/// <summary>
///  Umbraco 13 url helpers for API controllers.
/// </summary>
public static class LinkGeneratorExtensions
{
    /// <summary>
    ///  the url of the controller's API, without the action (null where no route reaches it).
    /// </summary>
    public static string? GetUmbracoApiServiceBaseUrl<T>(this LinkGenerator linkGenerator, Expression<Func<T, object?>> methodSelector)
    {
        if (methodSelector.Body is not MethodCallExpression call) return null;

        var controller = typeof(T).Name.EndsWith("Controller") ? typeof(T).Name[..^"Controller".Length] : typeof(T).Name;
        var url = linkGenerator.GetPathByAction(call.Method.Name, controller);
        return url?[..^call.Method.Name.Length];
    }
}
