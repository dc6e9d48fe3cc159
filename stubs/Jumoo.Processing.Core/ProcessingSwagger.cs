// Stand-in for Jumoo.Processing.Core (the maker's processing library): puts a processor's options type into an OpenAPI document.
using System.Reflection;

using Microsoft.AspNetCore.OpenApi;
using Microsoft.OpenApi;

namespace Jumoo.Processing.Core.Configuration;

/// <summary>Names the OpenAPI document a processing options type belongs to.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ProcessingSwaggerAttribute(string documentName) : Attribute
{
    public string DocumentName { get; } = documentName;
}

/// <summary>Adds the schema of <typeparamref name="TOptions"/> to the document its ProcessingSwagger attribute names.</summary>
public class ProcessingTypeBasedDocumentFilter<TOptions> : IOpenApiDocumentTransformer
{
    /// <inheritdoc/>
    public async Task TransformAsync(OpenApiDocument document, OpenApiDocumentTransformerContext context, CancellationToken cancellationToken)
    {
        var documentName = typeof(TOptions).GetCustomAttribute<ProcessingSwaggerAttribute>()?.DocumentName;
        if (documentName is not null && !documentName.Equals(context.DocumentName, StringComparison.OrdinalIgnoreCase))
            return;

        document.AddComponent(typeof(TOptions).Name, await context.GetOrCreateSchemaAsync(typeof(TOptions), null, cancellationToken));
    }
}
