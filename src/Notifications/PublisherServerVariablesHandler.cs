/*
 * Adds one uSyncPublisher entry to the back-office server variables when they are parsed. The
 * entry gives the client the base URLs of three API controllers, the app version, alias and plugin
 * path, the assembly version, the seed server URL and the button settings from the publisher
 * options.
 */
using Microsoft.AspNetCore.Routing;

using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;

using uSync.Publisher.Configuration;
using uSync.Publisher.Controllers;
using uSync.Publisher.Models;
#nullable enable

namespace uSync.Publisher.Notifications;

public class PublisherServerVariablesHandler : INotificationHandler<ServerVariablesParsingNotification>
{
    private LinkGenerator linkGenerator;
    private readonly SyncPublishConfigService _configService;

    public PublisherServerVariablesHandler(LinkGenerator linkGenerator, SyncPublishConfigService configService)
    {
        this.linkGenerator = linkGenerator;
        _configService = configService;
    }

    /// <summary>
    /// Handles the ServerVariablesParsingNotification event and injects custom server variables into the dictionary.
    /// </summary>
    /// <param name="notification">The notification containing the server variables.</param>
    public void Handle(ServerVariablesParsingNotification notification)
    {
        // Entries added to this dictionary reach the back-office client, so everything the
        // publisher UI needs has to be placed here.
        IDictionary<string, object> serverVariables = notification.ServerVariables;

        var name = "uSyncPublisher";
        // Each lambda points at one action of its controller so the link generator can resolve
        // that controller's base route. Button values fall back to an empty string or false when
        // no Buttons options are set, so the client gets every key either way.
        var values = new Dictionary<string, object>
        {
            { "publisherService", linkGenerator.GetUmbracoApiServiceBaseUrl<uSyncPublisherApiController>(controller => controller.GetApi()) },
            { "receiveService", linkGenerator.GetUmbracoApiServiceBaseUrl<uSyncReceiveApiController>(controller => controller.Enabled()) },
            { "publishService", linkGenerator.GetUmbracoApiServiceBaseUrl<uSyncPublishApiController>(controller => controller.GetApi()) },
            { "version", uSyncPublisher.AppVersion },
            { "alias", "publisher" },
            { "pluginPath", uSyncPublisher.PluginFolder },
            { "dllVersion", typeof(uSyncPublisher).Assembly.GetName().Version!.ToString() },
            { "seedUrl", _configService.Options.SeedServerUrl },

            {
                "buttons", new Dictionary<string, object>
                {
                    { "publishButtonKey", _configService.Options.Buttons?.PublishButtonLabelKey ?? "" },
                    { "hideSaveButton", _configService.Options.Buttons?.HideSaveButton ?? false },
                    { "hidePreviewButton", _configService.Options.Buttons?.HidePreviewButton ?? false },
                    { "removeScheduleOption", _configService.Options.Buttons?.RemoveScheduleOption ?? false },
                }
            }
        };

        // Add, unlike the indexer, throws if the uSyncPublisher key is already in the dictionary,
        // so this entry has to be added only once per parse.
        serverVariables.Add(name, values);
    }
}
