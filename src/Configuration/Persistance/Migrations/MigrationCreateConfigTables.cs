/*
 * Creates the server config table from the attributes on SyncPublishServerDto, including its
 * declared keys and indexes.
 */
using Umbraco.Cms.Infrastructure.Migrations;

namespace uSync.Publisher.Configuration.Persistance.Migrations;

/// <summary>
///  Used to create the uSyncPublisherServerConfig table.
/// </summary>
public class MigrationCreateConfigTables(IMigrationContext context) : AsyncMigrationBase(context)
{
    protected override Task MigrateAsync()
    {
        // Skipping an existing table makes a repeat run of this migration do nothing.
        if (!TableExists("uSyncPublisherServerConfig"))
        {
            Create.Table<SyncPublishServerDto>(withoutKeysAndIndexes: false).Do();
        }

        return Task.CompletedTask;
    }
}
