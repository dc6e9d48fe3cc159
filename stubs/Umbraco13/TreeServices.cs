// Stand-in for Umbraco 13's Umbraco.Cms.Core.Trees (absent from Umbraco 18): the menu factory and API controller list, so the old tree compiles.
using Umbraco.Cms.Core.Models.Trees;

namespace Umbraco.Cms.Core.Trees;

/// <summary>Creates empty Umbraco 13 menus.</summary>
public interface IMenuItemCollectionFactory
{
    MenuItemCollection Create();
}

/// <summary>Umbraco 13's list of API controller types (asked for by the old tree controller base).</summary>
public class UmbracoApiControllerTypeCollection
{
}
