namespace uSync.Publisher.Models;

/// <summary>
///  What a publisher is doing (the direction and kind of items it moves).
/// </summary>
public enum PublishMode
{
    Any, Push, Pull, PushMedia, PullMedia, SettingsPush, SettingsPull, ConfigPush, ConfigPull,
    FilePush, FilePull, Seed, ExportToArchive, FullExport, Sending, Receiving
}

/// <summary>
///  The state of a remote server, as worked out from its answer to a status call.
/// </summary>
/// <remarks>
///  values of 100 and above are ready to publish (see SyncPublisherBase.IsEnabled).
/// </remarks>
public enum SyncServerStatus
{
    /// <summary>
    /// Zero is the default, so a status that was never set reads as Unknown.
    /// </summary>
    Unknown = 0,
    UnknownServer,
    NoPublisher,
    Unreachable,
    NotFound,
    Unauthorized,
    ServerError,
    InvalidResponse,
    ApiMismatch,
    Disabled,
    Unlicenced,
    /// <summary>
    /// Ready and Success sit at 100 and 200, so a "&gt;= 100" test accepts both and rejects every
    /// failure state above, which are all below 100.
    /// </summary>
    Ready = 100,
    Success = 200
}
