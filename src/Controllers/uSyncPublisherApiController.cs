/*
 * Back-office JSON API for stepped publishing. GetAction returns the next action for a request's
 * server, alias, mode, options and items; PerformAction runs one action for the current
 * back-office user; Clean removes a run's uploaded data on a named server. All three hand their
 * work to ISyncPublisherActionService.
 */
using Microsoft.AspNetCore.Mvc;
using Umbraco.Cms.Web.Common.Attributes;
using Umbraco.Cms.Web.BackOffice.Controllers;
using Umbraco.Cms.Core.Security;

using System;
using System.Threading.Tasks;

using uSync.Publisher.Extensions;
using uSync.Publisher.Models;
using uSync.Publisher.Services;

namespace uSync.Publisher.Controllers
{
    /// <summary>
    /// Routes sit under the "uSync" plugin area, and the base controller limits access to
    /// authenticated back-office users.
    /// </summary>
    [PluginController("uSync")]
    public class uSyncPublisherApiController : UmbracoAuthorizedJsonController
    {
        private readonly ISyncPublisherActionService _actionService;
        private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;

        [HttpGet]
        public string GetApi()
        {
            // Fixed API version string reported to callers.
            return "2.0";
        }

        public uSyncPublisherApiController(
            ISyncPublisherActionService actionService,
            IBackOfficeSecurityAccessor backOfficeSecurityAccessor)
        {
            _actionService = actionService;
            _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
        }


        [HttpPost]
        public async Task<PublisherAction> GetAction(PublisherActionRequest request)
        {
            // The request goes through EnsureRequest before its fields are passed on by name.
            request.EnsureRequest();

            return await _actionService.GetAction(
                serverAlias: request.Server,
                actionAlias: request.ActionAlias,
                mode: request.Mode,
                options: request.Options,
                items: request.Items);
        }

        [HttpPost]
        public async Task<PublisherActionResult> PerformAction(PublisherActionRequest request)
        {
            // The user may be null when no back-office security context is available, and it is
            // passed on as is.
            var user = GetCurrentUser();
            return await _actionService.PerformAction(request, user);
        }

        /// <summary>
        ///  remove all the data uploads for a specific import (actionid)
        /// </summary>
        /// <param name="id">the guid centric id for this import (see queue table) </param>
        [HttpDelete]
        public async Task<bool> Clean(Guid id, string server)
        {
            return await _actionService.Clean(id, server, false);
        }

        private Umbraco.Cms.Core.Models.Membership.IUser? GetCurrentUser()
        {
            return _backOfficeSecurityAccessor?.BackOfficeSecurity?.CurrentUser;
        }
    }
}
