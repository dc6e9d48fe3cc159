using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using uSync.Expansions.Core;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;

using Umbraco.Cms.Core;

namespace uSync.Publisher.Publishers;

/// <summary>
///  Publish changes to external servers or locations 
/// </summary>
public interface ISyncPublisher
{
    /// <summary>
    ///  Publisher Display Name
    /// </summary>
    string Name { get; }

    /// <summary>
    ///  Publisher Alias
    /// </summary>
    string Alias { get; }

    /// <summary>
    ///  Description of the publisher (and what it does)
    /// </summary>
    string Description { get; }

    /// <summary>
    ///  Front end url to a config slider for this provider 
    /// </summary>
    string ConfigView { get; }

    /// <summary>
    /// Receives the current settings for this publisher as key and value pairs.
    /// </summary>
    void CheckPublisherSettings(IDictionary<string, object> currentSettings);

    /// <summary>
    /// Available actions for the Publisher, how they appear in the UI
    /// </summary>
    IDictionary<PublishMode, IEnumerable<PublisherAction>> Actions { get; }

    /// <summary>
    ///  returns true of the publishers is enabled for the supplied target
    /// </summary>
    Task<bool> IsEnabled(string target);

    /// <summary>
    ///  get the status of the publisher in the supplited target
    /// </summary>
    Task<SyncServerStatus> GetStatus(string target);

    /// <summary>
    ///  get the status of the publisher in the supplited target
    /// </summary>
    Task<SyncServerStatus> GetStatusByUrl(string url);

    /// <summary>
    ///  clean any temp values used by the publisher
    /// </summary>
    Task<bool> Clean(Guid id, string target);

    /// <summary>
    ///  clean any temp values used by the publisher
    /// </summary>
    Task<bool> Clean(Guid id, string target, bool force) => Clean(id, target);


    /// <summary>
    ///  retrieve the actions relevant to the current publisher action.
    /// </summary>
    IEnumerable<PublisherAction> GetActions(PublishMode mode, SyncPublishServer server, IEnumerable<Udi> udis);

    /// <summary>
    /// The default ignores the pack options and calls the three-argument GetActions, so options
    /// only matter to publishers that override it.
    /// </summary>
    IEnumerable<PublisherAction> GetActions(PublishMode mode, SyncPublishServer server, IEnumerable<Udi> udis, SyncPackOptions options)
        => GetActions(mode, server, udis);
}
