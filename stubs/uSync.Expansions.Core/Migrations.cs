// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the collection of add-on migration plans and the runner that applies them at start.
using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Migrations;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Scoping;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Migrations.Upgrade;

namespace uSync.Expansions.Core.Migrations;

/// <summary>Builds the collection of migration plans that the add-ons need run at start.</summary>
public class uSyncMigrationCollectionBuilder
    : OrderedCollectionBuilderBase<uSyncMigrationCollectionBuilder, uSyncMigrationCollection, MigrationPlan>
{
    protected override uSyncMigrationCollectionBuilder This => this;
}

/// <summary>The migration plans that the add-ons need run at start.</summary>
public class uSyncMigrationCollection(Func<IEnumerable<MigrationPlan>> items)
    : BuilderCollectionBase<MigrationPlan>(items)
{ }

/// <summary>Runs every plan of <see cref="uSyncMigrationCollection"/> when Umbraco starts at runtime level Run.</summary>
public class uSyncMigrationRunner(
    IRuntimeState runtimeState,
    IMigrationPlanExecutor migrationPlanExecutor,
    ICoreScopeProvider scopeProvider,
    IKeyValueService keyValueService,
    uSyncMigrationCollection plans,
    ILogger<uSyncMigrationRunner> logger) : INotificationAsyncHandler<UmbracoApplicationStartingNotification>
{
    private readonly IRuntimeState _runtimeState = runtimeState;
    private readonly IMigrationPlanExecutor _migrationPlanExecutor = migrationPlanExecutor;
    private readonly ICoreScopeProvider _scopeProvider = scopeProvider;
    private readonly IKeyValueService _keyValueService = keyValueService;
    private readonly uSyncMigrationCollection _plans = plans;
    private readonly ILogger<uSyncMigrationRunner> _logger = logger;

    /// <inheritdoc/>
    public async Task HandleAsync(UmbracoApplicationStartingNotification notification, CancellationToken cancellationToken)
    {
        if (_runtimeState.Level != RuntimeLevel.Run) return;

        foreach (var plan in _plans)
        {
            try
            {
                // the upgrader reads the plan's state in its own scope and the executor runs each step in a scope.
                var result = await new Upgrader(plan).ExecuteAsync(_migrationPlanExecutor, _scopeProvider, _keyValueService);
                if (!result.Successful)
                {
                    _logger.LogError(result.Exception, "Migration plan {plan} failed at {state}", plan.Name, result.FinalState);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Migration plan {plan} failed", plan.Name);
            }
        }
    }
}

/// <summary>Access to the add-on migration plans from the Umbraco builder.</summary>
public static class uSyncMigrationBuilderExtensions
{
    /// <summary>The collection builder of migration plans that run at start.</summary>
    public static uSyncMigrationCollectionBuilder uSyncMigrations(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<uSyncMigrationCollectionBuilder>();
}
