// Stand-in for Umbraco 13's Umbraco.Cms.Web.BackOffice.Trees (absent from Umbraco 18): the old tree controller base and its attribute, so the old tree compiles.
using System.Reflection;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models.Trees;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Trees;

namespace Umbraco.Cms.Web.BackOffice.Trees;

/// <summary>Declares the section and alias of an Umbraco 13 tree.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class TreeAttribute(string sectionAlias, string treeAlias) : Attribute
{
    public string SectionAlias { get; } = sectionAlias;
    public string TreeAlias { get; } = treeAlias;
    public string? TreeTitle { get; set; }
    public string? TreeGroup { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Base of Umbraco 13's tree controllers; here a plain class that MVC does not pick up (no route is added).</summary>
[NonController]
public abstract class TreeController(
    ILocalizedTextService localizedTextService,
    UmbracoApiControllerTypeCollection umbracoApiControllerTypeCollection,
    IEventAggregator eventAggregator)
{
    protected ILocalizedTextService LocalizedTextService { get; } = localizedTextService;

    protected UmbracoApiControllerTypeCollection ApiControllers { get; } = umbracoApiControllerTypeCollection;

    protected IEventAggregator EventAggregator { get; } = eventAggregator;

    /// <summary>Alias of the section the tree is in (from its TreeAttribute).</summary>
    public string SectionAlias => GetType().GetCustomAttribute<TreeAttribute>()?.SectionAlias ?? string.Empty;

    protected virtual ActionResult<TreeNode?> CreateRootNode(FormCollection queryStrings)
    {
        var tree = GetType().GetCustomAttribute<TreeAttribute>();
        return new TreeNode { Id = Constants.System.RootString, Name = tree?.TreeTitle ?? tree?.TreeAlias ?? string.Empty };
    }

    protected abstract ActionResult<MenuItemCollection> GetMenuForNode(string id, FormCollection queryStrings);

    protected abstract ActionResult<TreeNodeCollection> GetTreeNodes(string id, FormCollection queryStrings);

    protected TreeNode CreateTreeNode(string id, string parentId, FormCollection queryStrings, string title, string icon, bool hasChildren, string routePath)
        => new() { Id = id, ParentId = parentId, Name = title, Icon = icon, HasChildren = hasChildren, RoutePath = routePath };
}
