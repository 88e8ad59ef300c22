/*
 * Builds the page's XAML layout, then binds it to the supplied view model.
 */
using MegaPlayer.ViewModels;

namespace MegaPlayer.Views;

public partial class NowPlayingPage : ContentPage
{
    public NowPlayingPage(NowPlayingViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
