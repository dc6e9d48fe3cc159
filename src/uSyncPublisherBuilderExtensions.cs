/*
 * Wires uSync Publisher into an Umbraco site at startup. AdduSyncPublisher is the entry point: it
 * adds the shared core and registers the server UDI type. It then binds configuration, sets up
 * HMAC authentication and the tree access policy, and registers services, strategies, publishers
 * and migrations. AddPublisherConfig adds options, default handler settings, request buffering for
 * incoming sync calls, a custom no-nodes view and the management API document.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi;

using Swashbuckle.AspNetCore.SwaggerGen;

using Umbraco.Cms.Api.Common.OpenApi;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Web.Common.ApplicationBuilder;

using uSync.BackOffice.Configuration;
using uSync.BackOffice.Services;
using uSync.Expansions.Core;
using uSync.Expansions.Core.Migrations;
using uSync.Publisher.Configuration;
using uSync.Publisher.Configuration.Persistance.Repositories;
using uSync.Publisher.Publishers;
using uSync.Publisher.Security;
using uSync.Publisher.Services;
using uSync.Publisher.Strategies;
using uSync.Publisher.Strategies.Models;

namespace uSync.Publisher
{
    /// <summary>
    ///  extensions for adding uSync.Publisher to umbraco
    /// </summary>
    public static class uSyncPublisherBuilderExtensions
    {
        /// <summary>
        /// Built from the plugin folder, this resolves to
        /// "~/App_Plugins/uSyncPublisher/boot/NoNodes.cshtml".
        /// </summary>
        private static string _noNodesPath
            = "~" + uSyncPublisher.PluginFolder + "boot/" + "NoNodes.cshtml";

        /// <summary>
        ///  Add uSync publishing to uSync, to enabled Uploading and downloading content from other uSync servers
        /// </summary>
        public static IUmbracoBuilder AdduSyncPublisher(
            this IUmbracoBuilder builder,
            Action<uSyncPublisherOptions>? defaultOptions = null)
        {
            // SyncPublishService is registered further down, so a repeat call finds it and returns
            // early; registering twice adds nothing.
            if (builder.Services.IsRegistered(typeof(SyncPublishService))) return builder;

            builder.AdduSyncCompleteCore();
            // Registers the server entity type as a string UDI so that UDIs of that type can be
            // parsed.
            UdiParser.RegisterUdiType(uSyncPublisher.Server.EntityType, UdiType.StringUdi);

            builder.AddPublisherConfig(defaultOptions);

            // Requests that use the AuthScheme name are authenticated by
            // HMACAuthenticationHandler.
            builder.Services.AddAuthentication(o =>
            {
                o.AddScheme(uSyncPublisher.AuthScheme, a =>
                {
                    a.HandlerType = typeof(HMACAuthenticationHandler);
                });
            });

            builder.Services.AddSingleton<IAuthorizationHandler, AllowedPublisherAdminHandler>();
            builder.Services.AddAuthorization(o =>
            {
                CreatePolicies(o, "UmbracoBackOffice");
            });

            builder.Services.AddSingleton<SyncPublishService>();
            builder.Services.AddSingleton<SyncServerService>();
            builder.Services.AddSingleton<SyncItemBrowserService>();

            builder.AddPublisherStrategies();
            builder.AddSyncPublishers();

            builder.Services.AddTransient<SyncServerHelper>();

            // Appends the publisher migration plan to the uSync migration list.
            builder.uSyncMigrations()
                .Append<uSync.Publisher.Migrations.PublisherMigrationPlan>();

            return builder;
        }

        private static IUmbracoBuilder AddPublisherConfig(
            this IUmbracoBuilder builder, Action<uSyncPublisherOptions>? defaultOptions)
        {
            // Options are bound from the "uSync:Publisher:Settings" section.
            var optionsBuilder = builder.Services.AddOptions<uSyncPublisherOptions>()
                .Bind(builder.Config.GetSection(uSyncPublisher.Configuration.PublisherSettings));

            if (defaultOptions != null)
            {
                // This is registered after the bind, so values set by the caller's delegate
                // override those from configuration.
                optionsBuilder.Configure(defaultOptions);
            }

            // These are named options under "Publisher", bound from the "uSync:Publisher:Handlers"
            // section.
            builder.Services.Configure<uSyncHandlerSetSettings>(
                uSyncPublisher.PublisherHandlerSet,
                builder.Config.GetSection(uSyncPublisher.Configuration.HandlerSetSettings));

            // PostConfigure runs after every Configure for the same name, so these defaults see
            // the already bound values.
            builder.Services.PostConfigure<uSyncHandlerSetSettings>(
                uSyncPublisher.PublisherHandlerSet,
                options =>
                {
                    // Content and content template handlers are disabled only when configuration
                    // disables nothing. Any configured list is kept as it is.
                    if (options.DisabledHandlers.Length == 0)
                    {
                        options.DisabledHandlers = [
                            "ContentHandler",
                            "ContentTemplateHandler"
                        ];
                    }

                    // This is set unconditionally, so any configured IncludeFileHash value is
                    // replaced by "true".
                    options.HandlerDefaults.Settings["IncludeFileHash"] = "true";
                });

            builder.Services.AddSingleton<SyncPublishServerRepository>();
            builder.Services.AddSingleton<SyncPublishConfigService>();

            builder.Services.AddCompleteRequestBuffer();

            builder.AddCompleteFirstBoot();
            builder.ConfigurePublisherOpenApi();

            return builder;
        }

        private static void CreatePolicies(
            AuthorizationOptions options,
            string backOfficeAuthorizationScheme
        )
        {
#pragma warning disable PP0019 // Directly create an object instead of using the new() approach
            // The policy requires the OpenIddict validation scheme plus an
            // AllowedPublisherAdminRequirement for "settings", which the singleton
            // AllowedPublisherAdminHandler evaluates.
            options.AddPolicy("PublisherTreeAccess", policy =>
            {
                policy.AuthenticationSchemes.Add("OpenIddict.Validation.AspNetCore");
                policy.Requirements.Add(new AllowedPublisherAdminRequirement("settings"));
            });
#pragma warning restore PP0019 // Directly create an object instead of using the new() approach
        }

        private static IServiceCollection AddCompleteRequestBuffer(
            this IServiceCollection services)
        {
            services.Configure<UmbracoPipelineOptions>(options =>
            {
                options.AddFilter(new UmbracoPipelineFilter("uSyncComplete")
                {
                    PrePipeline = builder =>
                    {
                        // StartsWithSegments compares whole segments and ignores case, so
                        // "/Umbraco/USyncReceive/x" matches while "/umbraco/uSyncReceiveX" does
                        // not. The UseWhen branch rejoins the main pipeline when the middleware
                        // passes the request on.
                        builder.UseWhen(
                            ctx => ctx.Request.Path.StartsWithSegments("/umbraco/uSyncReceive", StringComparison.InvariantCultureIgnoreCase),
                            b => 
                            {
                                b.UseMiddleware<uSyncCompleteBufferMiddleware>();
                            });
                    }
                });
            });

            return services;
        }

        private static IUmbracoBuilder AddCompleteFirstBoot(
            this IUmbracoBuilder builder)
        {
            // As a PostConfigure, this replaces any NoNodesViewPath that came from configuration.
            builder.Services.PostConfigure<Umbraco.Cms.Core.Configuration.Models.GlobalSettings>(settings => {
                settings.NoNodesViewPath = _noNodesPath;
            });

            return builder;
        }

        private static IUmbracoBuilder ConfigurePublisherOpenApi(
            this IUmbracoBuilder builder)
        {
            builder.AddBackOfficeOpenApiDocument(uSyncPublisher.ApiName, document => document
                .WithTitle($"uSync.Publisher Management Api")
                .ConfigureOpenApiOptions(options =>
                {
                    // Replaces the document's Info block, so the title, version label and
                    // description are fixed whatever defaults were set.
                    options.AddDocumentTransformer((doc, _, _) =>
                    {
                        doc.Info = new OpenApiInfo
                        {
                            Title = $"uSync.Publisher Management Api",
                            Version = "Latest",
                            Description = "API Access to uSync.Publisher operations.",
                        };
                        return Task.CompletedTask;
                    });

                    // Adds a type-based document filter parameterised with
                    // PublisherProcessingOptions to the same OpenAPI document.
                    options.AddDocumentTransformer<Jumoo.Processing.Core.Configuration.ProcessingTypeBasedDocumentFilter<PublisherProcessingOptions>>();
                }));

            return builder;
        }
    }
}
