using Umbraco.Cms.Infrastructure.Migrations;

namespace uSync.Publisher.Configuration.Persistance.Migrations;

/// <summary>
///  Used to create the uSyncPublisherServerConfig table.
/// </summary>
public class MigrationCreateConfigTables(IMigrationContext context) : MigrationBase(context)
{
    protected override void Migrate()
    {
        if (!TableExists("uSyncPublisherServerConfig"))
        {
            Create.Table<SyncPublishServerDto>(withoutKeysAndIndexes: false).Do();
        }
    }
}
