/*
 * Builds the views behind a publisher's tree browser for Umbraco content and media, and turns
 * chosen items into XML or change reports. The folder methods page through the children of a node,
 * 50 at a time, and map each child to a uSyncEntityView that holds a SyncLocalItem. The entity
 * methods build the same view for one item. GetContentItemsAsync and GetMediaItemsAsync find the
 * "Publisher" export handler and serialize items with that handler's default settings.
 * GetChangesAsync passes each child of an incoming XML node to that handler's report. The document
 * views and the media entity view all obtain an Umbraco context from the accessor through
 * GetRequiredUmbracoContext.
 */
using System.Globalization;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Cms.Core.PropertyEditors.ValueConverters;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;

using uSync.Backoffice.Management.Api.Extensions;
using uSync.BackOffice.SyncHandlers.Models;
using uSync.Core;
using uSync.Core.Extensions;
using uSync.Core.Serialization;
using uSync.Core.Serialization.Serializers;
using uSync.Expansions.Core.Services;
using uSync.Expansions.PublishedContent;
using uSync.Publisher.Models;

namespace uSync.Publisher.Services;

public class SyncItemBrowserService
{
    private readonly ILogger<SyncItemBrowserService> _logger;


    private readonly IContentService _contentService;
    private readonly IMediaService _mediaService;
    private readonly ILanguageService _languageService;
    private PropertyEditorCollection _propertyEditors;

    private readonly PublishedContentSerializer _contentSerializer;
    private readonly MediaSerializer _mediaSerializer;
    private readonly SyncHandlerService _handlerService;

    private readonly IUmbracoContextAccessor _contextAccessor;
    private readonly MediaUrlGeneratorCollection _mediaUrlGenerators;

    private readonly int _pageSize;

    public SyncItemBrowserService(
        IContentService contentService,
        IMediaService mediaService,
        PropertyEditorCollection propertyEditors,
        SyncSerializerCollection syncSerializers,
        PublishedContentSerializer contentSerializer,
        SyncHandlerService handlerService,
        IUmbracoContextAccessor contextAccessor,
        MediaUrlGeneratorCollection mediaUrlGenerators,
        ILogger<SyncItemBrowserService> logger,
        ILanguageService languageService)
    {
        _contentService = contentService;
        _mediaService = mediaService;
        _propertyEditors = propertyEditors;
        _logger = logger;
        _mediaUrlGenerators = mediaUrlGenerators;
        _contentSerializer = contentSerializer;

        // _mediaSerializer is set only when the collection returns a MediaSerializer for IMedia;
        // otherwise it stays null and GetMediaItemsAsync returns an empty element.
        if (syncSerializers.GetSerializer<IMedia>() is MediaSerializer mediaSerializer)
            _mediaSerializer = mediaSerializer;

        _handlerService = handlerService;
        _contextAccessor = contextAccessor;
        // One value serves both as the page size for the service queries and as the divisor for
        // the Pages count.
        _pageSize = 50;
        _languageService = languageService;
    }

    /// <summary>
    /// Returns one page of media children under the node with the given key. An empty Guid or a key
    /// with no match falls back to -1, which is used as the parent id for the top-level query. The
    /// page number is 1-based and is converted to the service's 0-based index.
    /// </summary>
    public uSyncItemFolder GetMediaFolders(Guid id, string baseUrl, int page = 1 )
    {
        var parentId = -1;
        if (id != Guid.Empty)
        {
            var parent = _mediaService.GetById(id);
            if (parent != null) parentId = parent.Id;
        }

        // HasChildren is a separate service call for each returned item, so one page can make up
        // to 50 extra lookups.
        var folders = _mediaService.GetPagedChildren(parentId, page - 1, _pageSize, out var total)
            .Select(x => new uSyncEntityView()
            {
                Id = x.Id,
                Icon = x.ContentType.Icon ?? "icon-bug",
                Name = x.Name ?? "",
                Key = x.Key,
                Udi = x.GetUdi(),
                Type = x.ContentType.Alias,
                Thumbnail = MakeUrl(x, baseUrl),
                IsFolder = x.ContentType.Alias.InvariantEquals("Folder"),
                HasChildren = _mediaService.HasChildren(x.Id),
                Extension = x.GetValue<string>("umbracoExtension") ?? string.Empty,
                Height = x.GetValue<int>("umbracoHeight"),
                Width = x.GetValue<int>("umbracoWidth"),
                Update = x.UpdateDate,
                LocalItem = new uSync.Core.Sync.SyncLocalItem
                {
                    Id = x.Id.ToString(),
                    Name = x.Name,
                    Udi = x.GetUdi(),
                    EntityType = "media",
                    RequiresFiles = false
                }
            }).ToList();

        // Folders and Nodes are split by a case-insensitive match of the type alias with "Folder".
        // Pages rounds up: a total of 120 gives 120 / 50.0 = 2.4, so 3 pages, and a total of 0
        // gives 0 pages.
        return new uSyncItemFolder()
        {
            Key = id,
            Folders = folders.Where(x => x.IsFolder),
            Nodes = folders.Where(x => !x.IsFolder),
            Total = total,
            Pages = (int)Math.Ceiling(total / (double)_pageSize)
        };
    }

    /// <summary>
    /// Content version of the folder listing. Every child is marked IsFolder so the browser can
    /// open any document. Each child also gets a published flag for every installed language.
    /// </summary>
    public uSyncItemFolder GetContentFolders(Guid id, int page = 1)
    {
        IContent? item = null;
        var parentId = -1;
        if (id != Guid.Empty)
        {
            item = _contentService.GetById(id);
            // An unknown key still leaves item null, so the listing starts from -1 and the
            // breadcrumb shows only Root.
            parentId = item?.Id ?? -1;
        }

        using var context = _contextAccessor.GetRequiredUmbracoContext();
        // The async language lookup is blocked on with .Result. The ISO codes become the keys of
        // each item's AllVariants, and CultureInfo supplies the display names.
        var allLanguages = _languageService.GetAllAsync().Result.Select(x => x.IsoCode);

        var items = _contentService.GetPagedChildren(parentId, page - 1, _pageSize, out var total)
            .Select(x => new uSyncEntityView()
            {
                Id = x.Id,
                Icon = x.ContentType.Icon ?? "icon-bug",
                Name = x.Name ?? x.Key.ToString(),
                Key = x.Key,
                Udi = x.GetUdi(),
                Type = x.ContentType.Alias,
                IsFolder = true,
                HasChildren = _contentService.HasChildren(x.Id),
                Variants = new[] { new uSyncEntityVariant { Name = x.Name ?? x.Key.ToString() } },
                Update = x.UpdateDate,
                LocalUrl = GetContentUrl(context, x),
                LocalItem = new uSync.Core.Sync.SyncLocalItem
                {
                    Id = x.Id.ToString(),
                    Udi = x.GetUdi(),
                    Name = x.Name,
                    EntityType = "document",
                    AllVariants = allLanguages.ToDictionary(k => k,
                        v => new uSync.Core.Sync.SyncVariantInfo
                        {
                            Name = CultureInfo.GetCultureInfo(v).DisplayName,
                            Published = x.PublishedCultures.Contains(v)
                        })
                }
            }).ToList();

        return new uSyncItemFolder()
        {
            Key = id,
            Path = GetItemPath(item),
            Folders = items,
            Total = total,
            Pages = (int)Math.Ceiling(total / (double)_pageSize)
        };
    }

    /// <summary>
    /// Builds the breadcrumb: Root first, then the ancestors sorted by ascending Level, then the
    /// item itself. For example, an item under A (level 1) and B (level 2) gives Root, A, B, item.
    /// A null item gives Root alone.
    /// </summary>
    private List<uSyncPathItem> GetItemPath(IContent? item)
    {
        if (item == null) return new List<uSyncPathItem> {
            new() { Name = "Root", Key = Guid.Empty }
        };

        var path = _contentService.GetAncestors(item.Id).OrderBy(x => x.Level).Select(x => new uSyncPathItem
        {
            Name = x.Name ?? "",
            Key = x.Key
        }).ToList();

        return
        [
            new() { Name = "Root", Key = Guid.Empty },
            .. path,
            new() { Name = item.Name ?? "", Key = item.Key },
        ];
    }

    /// <summary>
    /// Resolves the item through the context's published cache and returns its relative URL. If the
    /// item is not in that cache, or no cache is present, the result is an empty string.
    /// </summary>
    private static string GetContentUrl(IUmbracoContext context, IContent? item) =>
        item is null ? string.Empty :
        context.Content?.GetById(item.Id)?.Url(mode: UrlMode.Relative) 
        ?? string.Empty;

    /// <summary>
    /// Prefixes the file property's URL with baseUrl exactly as given, with no separator added.
    /// When the media item has no URL it returns an empty string, not the bare baseUrl.
    /// </summary>
    private string MakeUrl(IMedia item, string baseUrl)
    {
        var url = item.GetUrl(Umbraco.Cms.Core.Constants.Conventions.Media.File, _mediaUrlGenerators);
        if (!string.IsNullOrWhiteSpace(url)) return baseUrl + url;
        return string.Empty;
    }

    /// <summary>
    /// Returns JSON describing the media file. When the file property's editor turns the value into
    /// an ImageCropperValue, Src gets the baseUrl prefix and the whole crop value is serialized.
    /// Otherwise it returns a small object whose src is the MakeUrl result, which may be empty.
    /// </summary>
    private string GetMediaCrop(IMedia item, string baseUrl)
    {
        var imageProp = item.Properties.FirstOrDefault(x => x.Alias == Constants.Conventions.Media.File);
        if (imageProp?.PropertyType is not null && !_propertyEditors.Any(x => x.Alias == imageProp.PropertyType.Alias)
            && _propertyEditors[imageProp.PropertyType.PropertyEditorAlias]?.GetValueEditor().ToEditor(imageProp) is ImageCropperValue cropValue)
        {
            cropValue.Src = baseUrl + cropValue.Src;
            return cropValue.SerializeJsonString(false);
        }

        return "{ \"src\" : \"" + MakeUrl(item, baseUrl) + "\" }";
    }

    /// <summary>
    /// Replaces the value's crops with one entry for each configured crop. Alias, width and height
    /// come from the configuration; coordinates are copied from any existing crop with the same
    /// alias. For example, a configuration with "thumb" and "hero" plus a stored "thumb" with
    /// coordinates gives "thumb" with those coordinates and "hero" with none. Stored crops that are
    /// not configured are dropped, and a null configuration leaves an empty list.
    /// </summary>
    public static void ApplyCropConfg(ImageCropperValue imageCropperValue, ImageCropperConfiguration? configuration)
    {
        var newCrops = new List<ImageCropperValue.ImageCropperCrop>();

        if (configuration?.Crops is not null)
        {
            foreach (var configuredCrop in configuration.Crops)
            {
                var cropWithCoordinates = imageCropperValue.Crops?.FirstOrDefault(x => x.Alias == configuredCrop.Alias);

                newCrops.Add(new ImageCropperValue.ImageCropperCrop
                {
                    Alias = configuredCrop.Alias,
                    Width = configuredCrop.Width,
                    Height = configuredCrop.Height,
                    Coordinates = cropWithCoordinates?.Coordinates
                });
            }
        }

        imageCropperValue.Crops = newCrops;
    }

    /// <summary>
    /// Any entity type other than "document" or "media" gets an empty view rather than an error.
    /// </summary>
    public uSyncEntityView GetEntity(Guid id, string baseUrl, string entityType) => entityType switch
    {
        "document" => GetContentEntity(id),
        "media" => GetMediaEntity(id, baseUrl),
        _ => new uSyncEntityView()
    };

    /// <summary>
    /// Builds the same view as one row of GetContentFolders, but for a single document. An empty
    /// Guid or a missing item returns an empty view, not null.
    /// </summary>
    public uSyncEntityView GetContentEntity(Guid id)
    {
        if (id == Guid.Empty) return new uSyncEntityView();
        var item = _contentService.GetById(id);
        if (item is null) return new uSyncEntityView();

        using var context = _contextAccessor.GetRequiredUmbracoContext();
        var allLanguages = _languageService.GetAllAsync().Result.Select(x => x.IsoCode);

        return new uSyncEntityView()
        {
            Id = item.Id,
            Icon = item.ContentType.Icon ?? "icon-bug",
            Name = item.Name ?? item.Key.ToString(),
            Key = item.Key,
            Udi = item.GetUdi(),
            Type = item.ContentType.Alias,
            IsFolder = true,
            HasChildren = _contentService.HasChildren(item.Id),
            Variants = new[] { new uSyncEntityVariant { Name = item.Name ?? item.Key.ToString() } },
            Update = item.UpdateDate,
            LocalUrl = GetContentUrl(context, item),

            LocalItem = new uSync.Core.Sync.SyncLocalItem
            {
                Id = item.Id.ToString(),
                Udi = item.GetUdi(),
                Name = item.Name,
                EntityType = "document",
                AllVariants = allLanguages.ToDictionary(k => k,
                    v => new uSync.Core.Sync.SyncVariantInfo
                    {
                        Name = CultureInfo.GetCultureInfo(v).DisplayName,
                        Published = item.PublishedCultures.Contains(v)
                    })
            }
        };
    }

    /// <summary>
    /// Media version of the single-item view. LocalUrl is the file URL with the base prefix, and
    /// MediaProperty carries the crop JSON. AllVariants is left empty because no languages are
    /// listed for media.
    /// </summary>
    public uSyncEntityView GetMediaEntity(Guid id, string baseUrl)
    {
        if (id == Guid.Empty) return new uSyncEntityView();
        var item = _mediaService.GetById(id);
        if (item is null) return new uSyncEntityView();

        using var context = _contextAccessor.GetRequiredUmbracoContext();

        return new uSyncEntityView()
        {
            Id = item.Id,
            Icon = item.ContentType.Icon ?? "icon-bug",
            Name = item.Name ?? item.Key.ToString(),
            Key = item.Key,
            Udi = item.GetUdi(),
            Type = item.ContentType.Alias,
            IsFolder = true,
            HasChildren = _mediaService.HasChildren(item.Id),
            Variants = new[] { new uSyncEntityVariant { Name = item.Name ?? item.Key.ToString() } },
            Update = item.UpdateDate,
            LocalUrl = MakeUrl(item, baseUrl),
            MediaProperty = GetMediaCrop(item, baseUrl),
            LocalItem = new uSync.Core.Sync.SyncLocalItem
            {
                Id = item.Id.ToString(),
                Udi = item.GetUdi(),
                Name = item.Name,
                EntityType = "media",
                AllVariants = new Dictionary<string, uSync.Core.Sync.SyncVariantInfo>()
            }
        };
    }

    /// <summary>
    /// Serializes the requested documents one at a time into a "content" element. Items whose
    /// serialization fails are left out without a message. If no matching handler is found, the
    /// element is returned empty.
    /// </summary>
    public async Task<XElement> GetContentItemsAsync(IEnumerable<Udi> udis)
    {
        var nodes = new XElement("content");
        var handler = _handlerService.GetHandler("document", "Publisher", HandlerActions.Export);
        if (handler is not null)
        {
            var options = new SyncSerializerOptions(handler.DefaultConfig.Settings);
            var items = _contentService.GetByIds(udis);
            foreach (var item in items)
            {
                var attempt = await _contentSerializer.SerializeAsync(item, options);
                if (attempt.Success) nodes.Add(attempt.Item);
            }
            return nodes;
        }
        return nodes;
    }

    public async Task<XElement> GetMediaItemsAsync(IEnumerable<Udi> udis)
    {
        var nodes = new XElement("media");

        if (_mediaSerializer == null) return nodes;


        // Only GuidUdi entries are kept because the media lookup takes Guids; any other Udi type
        // is dropped.
        var gUdis = udis.Where(x => x is GuidUdi).Select(x => x as GuidUdi).Select(x => x.Guid);

        // Same flow as the content export: handler default settings, sequential serialization,
        // failed items skipped, and an empty element when no handler is found.
        var handler = _handlerService.GetHandler("media", "Publisher", HandlerActions.Export);
        if (handler is not null)
        {
            var options = new SyncSerializerOptions(handler.DefaultConfig.Settings);
            var items = _mediaService.GetByIds(gUdis);
            foreach (var item in items)
            {
                var attempt = await _mediaSerializer.SerializeAsync(item, options);
                if (attempt.Success) nodes.Add(attempt.Item);
            }
            return nodes;
        }
        return nodes;
    }

    /// <summary>
    /// Request shape carrying the Udis to fetch; the list starts out empty, not null.
    /// </summary>
    public class BrowserItems
    {
        public IList<Udi> Udis { get; set; } = new List<Udi>();
    }

    /// <summary>
    /// Reports how each child element of the node compares with this site, using the handler for
    /// the given entity type. Only the first report action for each element is kept. The Udi is
    /// rebuilt from the entity type and the key read from the element. With no handler found, the
    /// result is an empty list.
    /// </summary>
    public async Task<IEnumerable<uSync.Publisher.Models.SyncBrowserItemChange>> GetChangesAsync(string udiEntiyType, XElement node)
    {
        var changes = new List<uSync.Publisher.Models.SyncBrowserItemChange>();
        var handler = _handlerService.GetHandler(udiEntiyType, "Publisher", HandlerActions.Export);
        if (handler is not null)
        {
            foreach (var item in node.Elements())
            {
                // Parsing the element's text gives an independent copy with no parent, so the
                // handler receives that copy rather than the element inside the caller's tree.
                var element = XElement.Parse(item.ToString());
                var actionResult = (await handler.ReportElementAsync(element, "browsing", handler.DefaultConfig, new()))
                    .FirstOrDefault();

                changes.Add(new SyncBrowserItemChange()
                {
                    Udi = Udi.Create(udiEntiyType, item.GetKey()),
                    Action = actionResult.ToActionView()
                });
            }
        }

        return changes;
    }
}
