using Umbraco.Cms.Infrastructure.Migrations;

using uSync.Publisher.Configuration.Persistance.Migrations;

namespace uSync.Publisher.Migrations;

/// <summary>
///  Migration plan for the publisher: creates the server config table.
/// </summary>
public class PublisherMigrationPlan : MigrationPlan
{
    public PublisherMigrationPlan() : base("uSync.Publisher")
    {
        // Starting from the empty state means a fresh install runs the config table step first.
        From(string.Empty)
            .To<MigrationCreateConfigTables>("uSyncPublisher-CreateConfigTables");
    }
}
