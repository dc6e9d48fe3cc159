using System.Buffers;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Options;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace uSync.Publisher.Filters;

/// <summary>
///  Result filter, for the u.i - inserts the faster JSON serialization. 
///  (so we can send massive json requests across during sync opertions)
/// </summary>
public class PublisherJsonFormatterAttribute : TypeFilterAttribute
{
    public PublisherJsonFormatterAttribute()
        : base(typeof(PublisherJsonFormatterFilter))
    {
        // Order 2 runs this filter after result filters with a lower order, so its formatter swap
        // is applied after theirs.
        Order = 2;
    }
}

/// <summary>
///  filter to replace result formatters . 
/// </summary>
public class PublisherJsonFormatterFilter : IResultFilter
{
    private readonly ArrayPool<char> _arrayPool;
    private readonly IOptions<MvcOptions> _options;

    public PublisherJsonFormatterFilter(ArrayPool<char> arrayPool, IOptions<MvcOptions> options)
    {
        _arrayPool = arrayPool;
        _options = options;
    }

    public void OnResultExecuted(ResultExecutedContext context)
    {
    }

    /// <summary>
    ///  on the reult we check if the output is an ObjectResult 
    ///  if so we swap out the formatters for a newtonsoft based one. 
    /// </summary>
    /// <param name="context"></param>
    public void OnResultExecuting(ResultExecutingContext context)
    {
        if (context.Result is ObjectResult objectResult)
        {
            // Camel-case names give the client lower-case first letters whatever the C# property
            // casing is.
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            var newtonsoftJsonOptions = new MvcNewtonsoftJsonOptions
            {
                AllowInputFormatterExceptionMessages = true,
            };

            // Clearing first leaves the Newtonsoft formatter as the only choice for this result,
            // so content negotiation cannot pick another JSON formatter.
            objectResult.Formatters.Clear();
            objectResult.Formatters.Add(new NewtonsoftJsonOutputFormatter(jsonSerializerSettings, _arrayPool, _options.Value, newtonsoftJsonOptions));
        }
    }
}
