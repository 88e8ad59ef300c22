/*
 * Builds the page from its XAML, then binds it to the supplied view model.
 */
using MegaPlayer.ViewModels;

namespace MegaPlayer.Views;

public partial class FolderBrowserPage : ContentPage
{
    public FolderBrowserPage(FolderBrowserViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
