// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): registers the library's services with Umbraco.
using Microsoft.Extensions.DependencyInjection;

using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Notifications;

using Jumoo.Processing.Core.Processing;

using uSync.Expansions.Core.Authorization;
using uSync.Expansions.Core.Configuration;
using uSync.Expansions.Core.ItemManagers;
using uSync.Expansions.Core.Licencing;
using uSync.Expansions.Core.Migrations;
using uSync.Expansions.Core.Physical;
using uSync.Expansions.Core.Restore;
using uSync.Expansions.Core.Services;
using uSync.Expansions.PublishedContent;

namespace uSync.Expansions.Core;

/// <summary>Adds the shared add-on services to Umbraco.</summary>
public static class uSyncCompleteBuilderExtensions
{
    /// <summary>Registers the add-on core (once): licence checks, pack services, helpers and the start-up migration runner.</summary>
    public static IUmbracoBuilder AdduSyncCompleteCore(this IUmbracoBuilder builder)
    {
        if (builder.Services.Any(x => x.ServiceType == typeof(CompleteManager))) return builder;

        builder.Services.AddSingleton<CompleteManager>();
        builder.Services.AddSingleton<LicenceManager>();
        builder.Services.AddSingleton<IuSyncAccessHelper, uSyncAccessHelper>();
        builder.Services.AddSingleton<uSyncConfigurationManipulator>();

        builder.Services.AddSingleton<SyncPackService>();
        builder.Services.AddSingleton<SyncPackFileService>();
        builder.Services.AddSingleton<SyncItemService>();
        builder.Services.AddSingleton<SyncDependencyService>();
        builder.Services.AddSingleton<SyncExpansionsService>();
        builder.Services.AddSingleton<PublishedContentSerializer>();

        builder.WithCollectionBuilder<SyncItemManagerCollectionBuilder>();
        builder.ProcessingStrategies().Add<CreateRestorePointStrategy>();

        builder.uSyncMigrations();
        builder.AddNotificationAsyncHandler<UmbracoApplicationStartingNotification, uSyncMigrationRunner>();

        return builder;
    }
}
