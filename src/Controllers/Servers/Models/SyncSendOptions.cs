/*
 * Translates send settings between the string form kept in configuration and pairs of flags the
 * back office edits. Each setting string such as "user-yes" becomes a SyncSendOption whose Value
 * says whether the option is on and whose Editable says whether users may change it; ToString
 * writes the same form back. SyncSendOptions builds one option per setting from a
 * uSyncSendSettings and copies the plain fields, and ToSendSettings reverses the mapping when a
 * server is saved. Without settings, the property defaults apply.
 */
using System.Text.Json.Serialization;

using Umbraco.Extensions;

using uSync.Publisher.Configuration;

namespace uSync.Publisher.Controllers.Servers.Models;

public class SyncSendOption
{
    public SyncSendOption() { }
    public SyncSendOption(bool value, bool editable)
    {
        Value = value;
        Editable = editable;
    }

    /// <summary>
    /// Any hyphen marks the option editable, and only the text after the last hyphen decides the
    /// value, case-insensitively: "user-yes" gives Editable true and Value true, "no" gives false
    /// and false, "x-y-YES" gives true and true, and an empty string gives false and false.
    /// </summary>
    public SyncSendOption(string sendSetting)
    {
        var parts = sendSetting.Split('-');
        if (parts.Length > 1)
            Editable = true;

        Value = parts.Last().InvariantEquals("yes");
    }

    /// <summary>
    /// The prefix is always written as "user-", so another prefix is normalised on a round trip,
    /// e.g. "admin-no" comes back as "user-no".
    /// </summary>
    public override string ToString()
        => $"{(Editable ? "user-" : "")}{(Value ? "yes" : "no")}";

    public bool Value { get; set; }
    public bool Editable { get; set; }
}

public class SyncSendOptions
{
    public SyncSendOptions() { }
    public SyncSendOptions(uSyncSendSettings? settings)
    {
        // A null settings object keeps every property default below instead of failing.
        if (settings == null) return;

        IncludeAncestors = new SyncSendOption(settings.IncludeAncestors);
        IncludeChildren = new SyncSendOption(settings.IncludeChildren);
        IncludeFiles = new SyncSendOption(settings.IncludeFiles);
        IncludeMedia = new SyncSendOption(settings.IncludeMedia);
        IncludeLinked = new SyncSendOption(settings.IncludeLinked);
        IncludeDependencies = new SyncSendOption(settings.IncludeDependencies);
        IncludeMediaFiles = new SyncSendOption(settings.IncludeMediaFiles);
        IncludeConfig = new SyncSendOption(settings.IncludeConfig);
        DeleteMissing = new SyncSendOption(settings.DeleteMissing);
        CreateRestorePoint = new SyncSendOption(settings.CreateRestorePoint);

        Message = settings.Message;
        IgnoreSortOrder = settings.IgnoreSortOrder;
        DetectRestorePoint = settings.DetectRestorePoint;
        HideAdvanced = settings.HideAdvanced;
    }

    /// <summary>
    /// These defaults hold for the parameterless constructor and for null settings: children, media
    /// and delete-missing are on and user-editable, config is on and fixed, and the rest are off
    /// and fixed.
    /// </summary>
    public SyncSendOption IncludeAncestors { get; set; }
        = new SyncSendOption("no");

    public SyncSendOption IncludeChildren { get; set; }
        = new SyncSendOption("user-yes");

    public SyncSendOption IncludeFiles { get; set; }
        = new SyncSendOption("no");

    public SyncSendOption IncludeMedia { get; set; }
        = new SyncSendOption("user-yes");

    public SyncSendOption IncludeLinked { get; set; }
        = new SyncSendOption("no");

    public SyncSendOption IncludeDependencies { get; set; }
        = new SyncSendOption("no");

    public SyncSendOption IncludeMediaFiles { get; set; }
        = new SyncSendOption("no");

    public SyncSendOption IncludeConfig { get; set; }
        = new SyncSendOption("yes");

    public SyncSendOption DeleteMissing { get; set; }
        = new SyncSendOption("user-yes");

    public SyncSendOption CreateRestorePoint { get; set; }
        = new SyncSendOption("no");

    public string Message { get; set; } = "";
    public bool IgnoreSortOrder { get; set; } = false;
    public bool DetectRestorePoint { get; set; } = true;
    public bool HideAdvanced { get; set; } = true;


    /// <summary>
    /// Each option goes through ToString, so the editable flag survives as the "user-" prefix.
    /// UserGroups is not set here; SaveServer assigns it afterwards when the model carries groups.
    /// </summary>
    public uSyncSendSettings ToSendSettings()
    {
        return new uSyncSendSettings()
        {
            IncludeAncestors = IncludeAncestors.ToString(),
            IncludeChildren = IncludeChildren.ToString(),
            IncludeFiles = IncludeFiles.ToString(),
            IncludeMedia = IncludeMedia.ToString(),
            IncludeLinked = IncludeLinked.ToString(),
            IncludeDependencies = IncludeDependencies.ToString(),
            IncludeMediaFiles = IncludeMediaFiles.ToString(),
            IncludeConfig = IncludeConfig.ToString(),
            DeleteMissing = DeleteMissing.ToString(),
            CreateRestorePoint = CreateRestorePoint.ToString(),
            IgnoreSortOrder = IgnoreSortOrder,
            DetectRestorePoint = DetectRestorePoint,
            Message = Message,
            HideAdvanced = HideAdvanced,
        };
    }
}
