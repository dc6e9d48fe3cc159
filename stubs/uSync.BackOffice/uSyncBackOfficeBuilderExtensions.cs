// Stand-in for uSync.BackOffice (uSync's back-office library): registers its services (file service, serializers, the document, media and dictionary handlers) and maps the SyncHub, as uSync does when it starts.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Web.Common.ApplicationBuilder;

using uSync.BackOffice.Hubs;
using uSync.BackOffice.Services;
using uSync.BackOffice.SyncHandlers;
using uSync.BackOffice.SyncHandlers.Handlers;
using uSync.BackOffice.SyncHandlers.Models;
using uSync.Core.Serialization;
using uSync.Core.Serialization.Serializers;
using uSync.Expansions.PublishedContent;

namespace uSync.BackOffice;

/// <summary>Adds the uSync back-office services to Umbraco.</summary>
public static class uSyncBackOfficeBuilderExtensions
{
    /// <summary>Register the uSync services (once) and map the SyncHub at /umbraco/SyncHub.</summary>
    public static IUmbracoBuilder AdduSync(this IUmbracoBuilder builder)
    {
        if (builder.Services.IsRegistered(typeof(SyncFileService))) return builder;

        builder.Services.AddSingleton<SyncFileService>();
        builder.Services.AddSingleton<ISyncFileService>(sp => sp.GetRequiredService<SyncFileService>());

        builder.Services.AddSingleton<MediaSerializer>();
        builder.Services.AddSingleton<ISyncSerializerBase>(sp => sp.GetRequiredService<MediaSerializer>());
        builder.Services.AddSingleton<SyncSerializerCollection>();

        builder.Services.TryAddSingleton<PublishedContentSerializer>();
        builder.Services.AddSingleton<ISyncHandler, DictionaryHandler>();
        builder.Services.AddSingleton<ISyncHandler, MediaHandler>();
        builder.Services.AddSingleton<ISyncHandler, PublishedContentHandler>();
        builder.Services.AddSingleton<SyncHandlerFactory>();
        builder.Services.AddSingleton<SyncHandlerService>();

        builder.Services.AddSignalR();
        builder.Services.Configure<UmbracoPipelineOptions>(options =>
            options.AddFilter(new UmbracoPipelineFilter("uSyncHub")
            {
                PostMapEndpoints = endpoints => endpoints.MapHub<SyncHub>("/umbraco/SyncHub")
            }));

        return builder;
    }
}

/// <summary>Starts uSync's back office with the site.</summary>
public class uSyncBackOfficeComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder) => builder.AdduSync();
}
