/*
 * One row of the server configuration table as NPoco maps it. Because of ExplicitColumns, only
 * properties marked with Column are read or written. Structured settings are held as JSON text
 * that the mapping code produces and parses.
 */
using NPoco;

using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseModelDefinitions;

namespace uSync.Publisher.Configuration.Persistance;

/// <summary>
///  A persisted copy of a server config from the DB
/// </summary>
[TableName("uSyncPublisherServerConfig")]
[PrimaryKey("Id")]
[ExplicitColumns]
public class SyncPublishServerDto
{
    [Column("Id")]
    [PrimaryKeyColumn]
    public int Id { get; set; }

    /// <summary>
    /// The database default supplies a new GUID only when no value is inserted; SaveServer assigns
    /// its own GUID to new servers and keeps the existing one on update.
    /// </summary>
    [Column("Key")]
    [Constraint(Default = SystemMethods.NewGuid)]
    public Guid Key { get; set; }

    /// <summary>
    /// The column is named Pull, not PullEnabled, so raw SQL must use the column name while typed
    /// Where expressions use the property.
    /// </summary>
    [Column("Pull")]
    [Constraint(Default = true)]
    public bool PullEnabled { get; set; }

    [Column("Push")]
    [Constraint(Default = true)]
    public bool PushEnabled { get; set; }

    [Column("SortOrder")]
    public int SortOrder { get; set; }

    [Column("Alias")]
    public required string Alias { get; set; }

    /// <summary>
    /// Nullable in the schema, though ToDto always writes an empty string instead of null.
    /// </summary>
    [Column("BaseUrl")]
    [NullSetting(NullSetting = NullSettings.Null)]
    public string? BaseUrl { get; set; }

    [Column("Name")]
    public required string Name { get; set; }

    [Column("Icon")]
    public required string Icon { get; set; }

    [Column("Description")]
    [NullSetting(NullSetting = NullSettings.Null)]
    public string? Description { get; set; }

    [Column("Message")]
    [NullSetting(NullSetting = NullSettings.Null)]
    public string? Message { get; set; }

    /// <summary>
    /// May be null, in which case ToModel leaves SendSettings null rather than creating defaults.
    /// </summary>
    [Column("SendSettings")]
    [SpecialDbType(SpecialDbTypes.NVARCHARMAX)]
    [NullSetting(NullSetting = NullSettings.Null)]
    public string? SendSettings { get; set; }

    [Column("PublisherSettings")]
    [SpecialDbType(SpecialDbTypes.NVARCHARMAX)]
    [NullSetting(NullSetting = NullSettings.Null)]
    public string? PublisherSettings { get; set; }

    /// <summary>
    /// Url of the remote server.
    /// </summary>
    [Column("Url")]
    public string Url { get; set; } = string.Empty;

    /// <summary>
    ///  The publisher to use when sending ems to this server
    /// </summary>
    [Column("Publisher")]
    public string Publisher { get; set; } = "realtime";

    /// <summary>
    /// Not nullable; ToDto writes "[]" when the model's list is null.
    /// </summary>
    [Column("AllowedServers")]
    [SpecialDbType(SpecialDbTypes.NVARCHARMAX)]
    public string AllowedServers { get; set; } = string.Empty;
}
