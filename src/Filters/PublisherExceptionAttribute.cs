using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace uSync.Publisher.Filters;

/// <summary>
///  Turns an exception in a receive call into a JSON body with <c>message</c> and
///  <c>exceptionMessage</c>, which the sending site reads in EnsureRemoteResponse.
/// </summary>
public class PublisherExceptionAttribute : ExceptionFilterAttribute
{
    /// <inheritdoc/>
    public override void OnException(ExceptionContext context)
    {
        context.Result = new ObjectResult(new
        {
            message = "An error occurred on the remote server",
            exceptionMessage = context.Exception.Message,
            exceptionType = context.Exception.GetType().Name,
        })
        {
            StatusCode = StatusCodes.Status500InternalServerError
        };
        // Marking the exception handled stops it propagating further, so the caller gets this 500
        // body instead of the default error response.
        context.ExceptionHandled = true;
    }
}

/// <summary>
///  Stops MVC from reading a posted form, so the action can stream the uploaded file itself.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
{
    /// <inheritdoc/>
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var factories = context.ValueProviderFactories;
        // Without the form providers MVC never reads the request body into form values, so the
        // stream is still unread when the action starts.
        factories.RemoveType<FormValueProviderFactory>();
        factories.RemoveType<FormFileValueProviderFactory>();
        factories.RemoveType<JQueryFormValueProviderFactory>();
    }

    /// <inheritdoc/>
    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
