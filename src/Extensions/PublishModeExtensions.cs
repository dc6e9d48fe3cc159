/*
 * Groups publish modes: Push and Pull are content modes, PushMedia and PullMedia are media modes,
 * and either kind counts as an editor mode.
 */
using uSync.Publisher.Models;

namespace uSync.Publisher.Extensions;

internal static class PublishModeExtensions
{
    public static bool IsContentMode(this PublishMode mode)
        => mode == PublishMode.Push || mode == PublishMode.Pull;

    public static bool IsMediaMode(this PublishMode mode)
        => mode == PublishMode.PushMedia || mode == PublishMode.PullMedia;

    public static bool IsEditorMode(this PublishMode mode)
        => mode.IsContentMode() || mode.IsMediaMode();
}
