using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Newtonsoft.Json;

using Umbraco.Cms.Core;
using Constants = Umbraco.Cms.Core.Constants;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Models.Entities;
using Umbraco.Cms.Core.Models.Membership;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Security;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

using uSync.BackOffice.SyncHandlers;
using uSync.Core.Sync;
using uSync.Expansions.Core;
using uSync.Expansions.Core.ItemManagers;
using uSync.Publisher.Configuration;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

namespace uSync.Publisher.Notifications;

/// <summary>
///  Handle the menu rendering event for uSync items, so we can add 
///  publishing and compare options
/// </summary>
public class PublisherMenuRenderingHandler : INotificationHandler<MenuRenderingNotification>
{
    private readonly ILogger<PublisherMenuRenderingHandler> _logger;
    private readonly IEntityService _entityService;
    private readonly IUserService _userService;
    private readonly ILocalizedTextService _textService;
    private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;

    private readonly SyncItemManagerCollection _itemManagers;
    private readonly SyncHandlerFactory _syncHandlerFactory;

    private readonly SyncPublishConfigService _configService;
    private readonly SyncServerService _serverService;

    private readonly IHostingEnvironment _hostingEnvironment;
    private readonly GlobalSettings _globalSettings;
    private readonly CompleteManager _completeManager;

    /// <summary>
    ///  Constructor - takes in the services we need for the operation
    /// </summary>
    public PublisherMenuRenderingHandler(
        ILogger<PublisherMenuRenderingHandler> logger,
        IHostingEnvironment hostingEnvironment,
        IOptions<GlobalSettings> options,
        IEntityService entityService,
        IUserService userService,
        ILocalizedTextService textService,
        IBackOfficeSecurityAccessor backOfficeSecurityAccessor,
        SyncItemManagerCollection itemManagers,
        SyncHandlerFactory syncHandlerFactory,
        SyncServerService syncServerService,
        SyncPublishConfigService configService,
        CompleteManager completeManager)
    {
        _logger = logger;
        _entityService = entityService;
        _userService = userService;
        _hostingEnvironment = hostingEnvironment;
        _globalSettings = options.Value;
        _textService = textService;
        _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
        _itemManagers = itemManagers;
        _syncHandlerFactory = syncHandlerFactory;
        _serverService = syncServerService;
        _configService = configService;
        _completeManager = completeManager;
    }

    /// <summary>
    ///  event triggers after uSync has rendered the menus, but before umbraco renders them
    /// </summary>
    /// <param name="notification"></param>
    public void Handle(MenuRenderingNotification notification)
    {
        // If the complete manager does not accept publisher for this version, no menu items are
        // added at all.
        if (!_completeManager.IsValid("publisher", uSyncPublisher.AppVersion))
            return;

        // The content and media recycle bin nodes themselves never get publisher items.
        if (notification.NodeId == Constants.System.RecycleBinContentString)
            return;

        if (notification.NodeId == Constants.System.RecycleBinMediaString)
            return;

        if (notification.Menu?.Items is not null)
        {
            if (notification.Menu.Items.Any(x => x.Alias.InvariantEquals("restore")))
            {
                // don't add menus to restore.
                return;
            }
        }

        // Any exception below is logged as a warning, and the menu renders without publisher items
        // instead of failing the whole render.
        try
        {
            var itemManager = _itemManagers
                .GetByTreeAlias(notification.TreeAlias);

            if (itemManager != null)
            {
                var treeItem = new SyncTreeItem
                {
                    Id = notification.NodeId,
                    SectionAlias = "",
                    TreeAlias = notification.TreeAlias,
                    QueryStrings = notification.QueryString
                };

                // None means this item manager does not sync the tree, so nothing is added.
                var treeType = itemManager.GetTreeType(treeItem);
                if (treeType == SyncTreeType.None)
                    return;

                var localItem = itemManager.GetEntity(treeItem);
                if (localItem is null)
                    return;

                // no handler for this tree type, means no sync options
                var handler = _syncHandlerFactory.GetValidHandlerByEntityType(localItem.EntityType, new SyncHandlerOptions { Set = "Publisher" });
                if (handler is null)
                    return;

                switch (treeType)
                {
                    case SyncTreeType.Content:
                    case SyncTreeType.Media:
                        // node permission tree - we can check the CRUD on the node and provide options as we know if we can Save or 
                        // Browse this node.
                        AlterNodePermissionTree(notification, localItem, treeType);
                        break;
                    case SyncTreeType.Settings:
                        // we don't get permission on items in settings, so rather than check CRUD we just assume that if we 
                        // can see a settings item the user might want to use it
                        AlterSettingsTree(notification, localItem, "ItemDialog");
                        break;
                    case SyncTreeType.File:
                        // files are treated like settings, but use the file dialogs.
                        AlterSettingsTree(notification, localItem, "FileDialog");
                        break;
                    default:
                        // we don't handle other tree types.
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error rendering uSync menus");
        }
    }


    /// <summary>
    ///  add the 'simple' push/pull menu items for items that might not have a node to check that against
    /// </summary>
    private void AlterSettingsTree(MenuRenderingNotification notification, SyncLocalItem localItem, string dialogName)
    {
        var currentUser = _backOfficeSecurityAccessor.BackOfficeSecurity.CurrentUser;

        // the 'settings' area is a special case, because we cant check CRUD on the item, so we will check on user group only.
        if (GetUserServersForMode(PublishMode.Push, currentUser).Any())
        {
            // Both settings items pass true, so each gets a separator. The node tree gives one
            // only to the first item it adds.
            var pushItem = CreateDialogMenuItem("usyncpublish", "pushSetting", "icon-arrow-right", "openPublisherPush" + dialogName, localItem, true);
            // Settings items are appended at the end, while node items are inserted before the
            // last existing entry.
            notification.Menu.Items.Add(pushItem);
        }

        if (GetUserServersForMode(PublishMode.Pull, currentUser).Any())
        {
            var pullItem = CreateDialogMenuItem("usyncpublish", "pullSetting", "icon-arrow-left", "openPublisherPull" + dialogName, localItem, true);
            notification.Menu.Items.Add(pullItem);
        }
    }


    /// <summary>
    ///  alter 'node' base trees (content + media) to include the compare and 
    ///  sync options (which are CRUD dependent)
    /// </summary>
    private void AlterNodePermissionTree(MenuRenderingNotification notification, SyncLocalItem localItem, SyncTreeType treeType)
    {
        // Only the content and media path checks OutgoingEnabled; the settings and file menus do
        // not.
        if (!_configService.Options.OutgoingEnabled)
            return;

        // Tree ids that are not integers get no node options. An id with no entity throws on the
        // Path access below, and Handle's catch logs it.
        if (int.TryParse(notification.NodeId, out var nodeId) == false)
            return;

        // items in the recycle bin don't get the menus.
        var itemPath = _entityService.Get(nodeId).Path.Split([','], StringSplitOptions.RemoveEmptyEntries);
        // Path is the comma list of ancestor ids, so a match anywhere means the node sits below
        // the recycle bin.
        if (itemPath.Contains(Constants.System.RecycleBinContent.ToInvariantString()))
            return;

        // Only the first publisher item added gets a separator, which splits the group from the
        // rest once.
        bool isFirstItem = true;

        var currentUser = _backOfficeSecurityAccessor.BackOfficeSecurity.CurrentUser;
        // Push needs the ">" permission on this node, pull needs "<" and compare needs "~", each
        // also needing a server for the mode.
        var permissions = _userService.GetPermissions(currentUser, nodeId);

        // pushing from u.i 
        if (permissions.Any(x => x.AssignedPermissions.Contains(">"))
            && GetUserServersForMode(PublishMode.Push, currentUser).Any())
        {
            var pushItem = CreateDialogMenuItem("usyncpublish",
                $"push{treeType}",
                "icon-arrow-right", $"openPublisherPush{treeType}",
                localItem, isFirstItem);

            // Inserting at Count - 1 keeps the current last menu entry at the bottom. An empty
            // list would give -1 and throw, which Handle logs.
            notification.Menu.Items.Insert(notification.Menu.Items.Count - 1, pushItem);

            isFirstItem = false;
        }

        // pulling from u.i 
        if (permissions.Any(x => x.AssignedPermissions.Contains("<"))
            && GetUserServersForMode(PublishMode.Pull, currentUser).Any())
        {
            var pullItem = CreateDialogMenuItem("usyncpull",
                $"pull{treeType}",
                "icon-arrow-left", $"openPublisherPull{treeType}",
                localItem, isFirstItem);

            notification.Menu.Items.Insert(notification.Menu.Items.Count - 1, pullItem);

            isFirstItem = false;
        }

        // Compare is gated by the push server list, not a mode of its own, and it does not clear
        // isFirstItem because nothing is added after it.
        if (nodeId != Constants.System.Root)
        {
            // compare : not offered on the root node.
            if (permissions.Any(x => x.AssignedPermissions.Contains("~"))
                && GetUserServersForMode(PublishMode.Push, currentUser).Any())
            {
                var compareItem = CreateDialogMenuItem(
                    "usynccompare",
                    $"compare{treeType}",
                    "icon-laptop", $"openCompare{treeType}",
                    localItem, isFirstItem);

                notification.Menu.Items.Insert(notification.Menu.Items.Count - 1, compareItem);
            }
        }
    }

    /// <summary>
    ///  create a dialog menu item - most of the menu items just link to something to open 
    ///  a dialog, so we can reuse stuff
    /// </summary>
    private MenuItem CreateDialogMenuItem(string alias, string titleKey, string icon, string dialogCmd,
        SyncLocalItem localItem, bool seperator = false)
    {
        // Titles always come from the usyncpublish text area, whatever the item alias.
        return new MenuItem(alias, _textService.Localize("usyncpublish", titleKey))
        {
            Icon = icon,
            OpensDialog = true,
            SeparatorBefore = seperator,
            UseLegacyIcon = false,
            AdditionalData =
            {
                // needed for knowing which angular view to render
                ["jsAction"] = "uSyncPublishDialogManager." + dialogCmd,

                // item (serialized) so we know which item to 
                // interact with
                ["_syncLocalItem"] = JsonConvert.SerializeObject(localItem)
            }
        };
    }

    /// <summary>
    ///  gets a list of servers enabled for a specific action mode - filtered to the
    ///  current user based on the user groups
    /// </summary>
    public IEnumerable<SyncPublishServer> GetUserServersForMode(PublishMode mode, IUser user)
    {
        // This is a lazy projection, re-read for every server the Where below tests.
        var userGroups = user.Groups.Select(x => x.Alias);

        // Getting the current URL so we know when to hide the link to "this" server
        SyncPublishServer? thisServer = null;

        // Trimming the trailing slash avoids a double slash before the back office path, so the
        // URL can match a stored server URL.
        var currentUrl = _hostingEnvironment.ApplicationMainUrl.AbsoluteUri.TrimEnd('/') + _hostingEnvironment.GetBackOfficePath();
        if (!string.IsNullOrWhiteSpace(currentUrl))
        {
            // pass false, if the current server is not allowed to be pushed or pulled then we dont want the server selector dialog to include it.
            thisServer = _serverService.GetServerByAllUrls(currentUrl, false);
        }

        // When no server matches this site's URL, thisServer stays null.
        return _serverService.GetAllowedServers(mode, thisServer)
                .Where(x => IsUserInValidGroup(x, userGroups));
    }

    /// <summary>
    ///  check if a given server is allowed for a user (by user groups)
    /// </summary>
    private static bool IsUserInValidGroup(SyncPublishServer server, IEnumerable<string> groups) 
        => server.SendSettings.Groups?.ContainsAny(groups) ?? false;
}
