/*
 * Runs the app as the launcher activity. Rotation, UI-mode and screen-size changes are handled in
 * place, so the activity is not recreated. Single-top launch reuses an existing instance. On final
 * teardown it asks the playback service to shut down.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace MegaPlayer;

[Activity(Theme = "@style/Maui.SplashTheme", 
          MainLauncher = true, 
          ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | 
                                  ConfigChanges.UiMode | ConfigChanges.ScreenLayout | 
                                  ConfigChanges.SmallestScreenSize | ConfigChanges.Density,
          LaunchMode = LaunchMode.SingleTop)]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnDestroy()
    {
        // Only a real finish stops playback, not a destroy caused by a configuration change. Any
        // exception is swallowed so base teardown still runs.
        if (IsFinishing && !IsChangingConfigurations)
        {
            try
            {
                IPlatformApplication.Current?.Services.GetService<Services.PlaybackService>()?.Shutdown();
            }
            catch (Exception) { }
        }
        base.OnDestroy();
    }
}
