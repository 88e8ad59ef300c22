/*
 * Declares one permission, READ_MEDIA_AUDIO, for MAUI's permission check and request flow.
 */
using Android.Content.PM;
using AndroidX.Core.Content;
using Microsoft.Maui.ApplicationModel;

namespace MegaPlayer.Platforms.Android;

/// <summary>
/// Android 13+ requires READ_MEDIA_AUDIO at runtime.
/// </summary>
public class ReadMediaAudioPermission : Microsoft.Maui.ApplicationModel.Permissions.BasePlatformPermission
{
    /// <summary>
    /// The true flag marks it as a runtime permission.
    /// </summary>
    public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
        [(global::Android.Manifest.Permission.ReadMediaAudio, true)];
}
