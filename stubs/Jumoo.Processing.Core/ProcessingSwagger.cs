// Stand-in for Jumoo.Processing.Core (the maker's processing library): puts a processor's options type into an OpenAPI document.
using System.Reflection;

using Microsoft.OpenApi;

using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jumoo.Processing.Core.Configuration;

/// <summary>Names the OpenAPI document a processing options type belongs to.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ProcessingSwaggerAttribute(string documentName) : Attribute
{
    public string DocumentName { get; } = documentName;
}

/// <summary>Adds the schema of <typeparamref name="TOptions"/> to the document its ProcessingSwagger attribute names.</summary>
public class ProcessingTypeBasedDocumentFilter<TOptions> : IDocumentFilter
{
    /// <inheritdoc/>
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        var documentName = typeof(TOptions).GetCustomAttribute<ProcessingSwaggerAttribute>()?.DocumentName;
        if (documentName is not null && !documentName.Equals(context.DocumentName, StringComparison.OrdinalIgnoreCase))
            return;

        context.SchemaGenerator.GenerateSchema(typeof(TOptions), context.SchemaRepository);
    }
}
