// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the health-check mapper check.
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;

namespace uSync.Expansions.Core.Services;

/// <summary>Checks the site's property types against the property editors that the pack engine carries.</summary>
public class SyncExpansionsService(IContentTypeService contentTypeService, IMediaTypeService mediaTypeService)
{
    /// <summary>
    ///  The editors whose stored values the pack engine carries to another site as they are:
    ///  text, numbers, dates, choices and references by key (keys are kept when items are synced).
    /// </summary>
    public static readonly HashSet<string> CarriedEditors = new(StringComparer.OrdinalIgnoreCase)
    {
        Constants.PropertyEditors.Aliases.TextBox, Constants.PropertyEditors.Aliases.TextArea,
        Constants.PropertyEditors.Aliases.RichText, Constants.PropertyEditors.Aliases.MarkdownEditor,
        Constants.PropertyEditors.Aliases.Integer, Constants.PropertyEditors.Aliases.Decimal,
        Constants.PropertyEditors.Aliases.Boolean, Constants.PropertyEditors.Aliases.DateTime,
        Constants.PropertyEditors.Aliases.DropDownListFlexible, Constants.PropertyEditors.Aliases.CheckBoxList,
        Constants.PropertyEditors.Aliases.RadioButtonList, Constants.PropertyEditors.Aliases.Tags,
        Constants.PropertyEditors.Aliases.EmailAddress, Constants.PropertyEditors.Aliases.ColorPicker,
        Constants.PropertyEditors.Aliases.Slider, Constants.PropertyEditors.Aliases.MultipleTextstring,
        Constants.PropertyEditors.Aliases.Label, Constants.PropertyEditors.Aliases.MediaPicker3,
        Constants.PropertyEditors.Aliases.ImageCropper, Constants.PropertyEditors.Aliases.UploadField,
        Constants.PropertyEditors.Aliases.ContentPicker, Constants.PropertyEditors.Aliases.MultiNodeTreePicker,
        Constants.PropertyEditors.Aliases.MultiUrlPicker,
    };

    /// <summary>The property types (as "type: property (editor)") whose editor the pack engine does not carry.</summary>
    public Task<IEnumerable<string>> CheckMappersAsync()
        => Task.FromResult<IEnumerable<string>>(
            contentTypeService.GetAll().Cast<IContentTypeComposition>().Concat(mediaTypeService.GetAll())
                .SelectMany(type => type.PropertyTypes
                    .Where(property => !CarriedEditors.Contains(property.PropertyEditorAlias))
                    .Select(property => $"{type.Alias}: {property.Alias} ({property.PropertyEditorAlias})"))
                .ToList());
}
