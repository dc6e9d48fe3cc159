// Stand-in for Umbraco 13's MenuRenderingNotification (absent from Umbraco 18, which never sends it), so the old menu handler compiles.
using Microsoft.AspNetCore.Http;

using Umbraco.Cms.Core.Models.Trees;

namespace Umbraco.Cms.Core.Notifications;

/// <summary>Umbraco 13's notification sent while a tree menu is rendered.</summary>
public class MenuRenderingNotification(string nodeId, MenuItemCollection menu, string treeAlias, FormCollection queryString) : INotification
{
    public string NodeId { get; } = nodeId;
    public MenuItemCollection Menu { get; } = menu;
    public string TreeAlias { get; } = treeAlias;
    public FormCollection QueryString { get; } = queryString;
}
