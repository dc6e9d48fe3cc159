/*
 * Builds the Umbraco back-office tree in the settings section that lists publisher servers. The
 * root node routes to a dashboard, and GetTreeNodes turns each server from
 * SyncPublishConfigService into a leaf node keyed by its alias. GetMenuForNode picks a menu by
 * node id: the root gets add, sort and refresh, and any other id gets push, pull, copy and delete
 * actions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;


using uSync.Publisher.Configuration;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Web.BackOffice.Trees;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.Common.ModelBinders;
using Umbraco.Extensions;

namespace uSync.Publisher.Controllers;

/// <summary>
/// Access is limited by the named policy; the Tree attribute puts the tree in the settings section,
/// in the "sync" group at sort order 50.
/// </summary>
[Authorize(Policy = "PublisherTreeAccess")]
[Tree("settings", "uSyncPublisher", TreeGroup = "sync", TreeTitle = "uSync Publisher", SortOrder = 50)]
[PluginController("uSyncPublisher")]
public class PublisherTreeController : TreeController
{
    private readonly SyncPublishConfigService _publishConfig;
    private readonly IMenuItemCollectionFactory _menuItemCollectionFactory;
    public PublisherTreeController(
        ILocalizedTextService localizedTextService,
        UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection,
        IEventAggregator eventAggregator,
        SyncPublishConfigService publishConfigService,
        IMenuItemCollectionFactory menuItemCollectionFactory)
            : base(localizedTextService, umbracoApiControllerTypeCollection, eventAggregator)
    {
        _publishConfig = publishConfigService;
        _menuItemCollectionFactory = menuItemCollectionFactory;
    }

    /// <summary>
    /// Reuses the base root node and changes only its route, icon and child flag; HasChildren is
    /// set to true so the root can be expanded.
    /// </summary>
    protected override ActionResult<TreeNode?> CreateRootNode(FormCollection queryStrings)
    {
        var node = base.CreateRootNode(queryStrings);
        node.Value!.RoutePath = $"{SectionAlias}/uSyncPublisher/dashboard";
        node.Value.Icon = "icon-truck";
        node.Value.HasChildren = true;

        return node.Value;
    }

    protected override ActionResult<MenuItemCollection> GetMenuForNode(string id,
        [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
    {
        var menu = _menuItemCollectionFactory.Create();

        // "-1" is the id Umbraco gives the tree root, so every other id here is a server alias
        // from GetTreeNodes.
        if (id == "-1")
        {
            var newMenuItem = new MenuItem("usyncAddServer", LocalizedTextService)
            {
                Icon = "icon-add",
                UseLegacyIcon = false
            };
            // jsAction names a client-side function that the back office runs when the item is
            // clicked.
            newMenuItem.AdditionalData["jsAction"] = "uSyncPublishDialogManager.openNewServerDialog";
            menu.Items.Add(newMenuItem);

            menu.Items.Add<ActionSort>(LocalizedTextService, true, true);
            menu.Items.Add(new RefreshNode(LocalizedTextService, true));
            return menu;
        }

        var deployMenuItem = new MenuItem("deploy", LocalizedTextService.Localize("actions", "pushSettings"))
        {
            Icon = "icon-arrow-right",
            UseLegacyIcon = false
        };
        deployMenuItem.AdditionalData["jsAction"] = "uSyncPublishDialogManager.openPublisherSettingsPushDialog";
        menu.Items.Add(deployMenuItem);

        var deployPullMenuItem = new MenuItem("deployPull", LocalizedTextService.Localize("actions", "pullSettings"))
        {
            Icon = "icon-arrow-left",
            UseLegacyIcon = false
        };
        deployPullMenuItem.AdditionalData["jsAction"] = "uSyncPublishDialogManager.openPublisherSettingsPullDialog";
        menu.Items.Add(deployPullMenuItem);


        // SeparatorBefore draws a divider, setting copy and delete apart from the push and pull
        // items.
        var copyMenuItem = new MenuItem("copy", LocalizedTextService.Localize("actions", "copyServer"))
        {
            Icon = "icon-documents",
            UseLegacyIcon = false,
            SeparatorBefore = true
        };
        menu.Items.Add(copyMenuItem);

        menu.Items.Add<ActionDelete>(LocalizedTextService, true);
        return menu;
    }

    protected override ActionResult<TreeNodeCollection> GetTreeNodes(string id,
        [ModelBinder(typeof(HttpQueryStringModelBinder))] FormCollection queryStrings)
    {
        var treeNodes = new TreeNodeCollection();

        // The id is not used as a filter, so each call returns the full server list; the tree
        // stays one level deep because every server node is created with HasChildren false.
        var servers = _publishConfig.GetServers(false);
        foreach (var server in servers)
        {
            // The alias is the node id, which is the id GetMenuForNode later receives, and it also
            // ends the route to the server view.
            treeNodes.Add(CreateTreeNode(
                    server.Alias, id, queryStrings,
                    server.Name,
                    server.Icon,
                    false,
                    $"{SectionAlias}/uSyncPublisher/server/{server.Alias}"));
        }

        return treeNodes;
    }

}
