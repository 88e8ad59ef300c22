/*
 * Declares Android's notification-posting permission as a runtime permission, so MAUI's permission
 * API can check or request it.
 */
using Microsoft.Maui.ApplicationModel;

namespace MegaPlayer.Platforms.Android
{
    public class PostNotificationsPermission : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new[]
        {
            (global::Android.Manifest.Permission.PostNotifications, true)
        };
    }
}
