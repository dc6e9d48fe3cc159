/*
 * Slim projection of a user group, keyed by Guid, returned by the user groups endpoint.
 */
using System;

namespace uSync.Publisher.Controllers.Settings.Models;
public class UserGroupListModel
{
    public Guid Key { get; set; }

    public required string Alias { get; set; }

    public required string Name { get; set; }

    public required string Icon { get; set; }
}
