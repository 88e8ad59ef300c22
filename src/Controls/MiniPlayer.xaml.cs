using MegaPlayer.ViewModels;

namespace MegaPlayer.Controls;

public partial class MiniPlayer : ContentView
{
    public MiniPlayer()
    {
        InitializeComponent();
        // XAML creates this control, so its view model can't come through the constructor. The
        // singleton is taken from the app's services, as MainActivity takes PlaybackService.
        BindingContext = IPlatformApplication.Current?.Services.GetService<NowPlayingViewModel>();
    }
}
