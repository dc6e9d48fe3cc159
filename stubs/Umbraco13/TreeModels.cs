// Stand-in for Umbraco 13's tree and menu models (Umbraco.Cms.Core.Models.Trees, absent from Umbraco 18), so the old tree and menu handler compile.
using Umbraco.Cms.Core.Actions;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

namespace Umbraco.Cms.Core.Models.Trees;

/// <summary>A node of an Umbraco 13 tree.</summary>
public class TreeNode
{
    public string Id { get; set; } = string.Empty;
    public string ParentId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? RoutePath { get; set; }
    public bool HasChildren { get; set; }
}

/// <summary>The nodes of an Umbraco 13 tree level.</summary>
public class TreeNodeCollection : List<TreeNode>
{
}

/// <summary>An item of an Umbraco 13 tree menu.</summary>
public class MenuItem(string alias, string name)
{
    /// <summary>Menu item named by the localized "actions/{alias}" text.</summary>
    public MenuItem(string alias, ILocalizedTextService textService)
        : this(alias, textService.Localize("actions", alias))
    { }

    public string Alias { get; set; } = alias;
    public string Name { get; set; } = name;
    public string? Icon { get; set; }
    public bool UseLegacyIcon { get; set; } = true;
    public bool SeparatorBefore { get; set; }
    public bool OpensDialog { get; set; }
    public IDictionary<string, object> AdditionalData { get; } = new Dictionary<string, object>();
}

/// <summary>The "reload" menu item.</summary>
public class RefreshNode : MenuItem
{
    public RefreshNode(ILocalizedTextService textService, bool separatorBefore = false)
        : base("refreshNode", textService)
    {
        Icon = "icon-refresh";
        SeparatorBefore = separatorBefore;
    }
}

/// <summary>The items of an Umbraco 13 menu.</summary>
public class MenuItemList : List<MenuItem>
{
    /// <summary>Add the menu item of an Umbraco action.</summary>
    public MenuItem Add<TAction>(ILocalizedTextService textService, bool hasSeparator = false, bool opensDialog = false)
        where TAction : IAction, new()
    {
        var item = new MenuItem(new TAction().Alias, textService) { SeparatorBefore = hasSeparator, OpensDialog = opensDialog };
        Add(item);
        return item;
    }
}

/// <summary>An Umbraco 13 tree menu.</summary>
public class MenuItemCollection
{
    public MenuItemList Items { get; } = [];
}
