using MegaPlayer.ViewModels;

namespace MegaPlayer.Views;

public partial class LibraryPage : ContentPage
{
    private readonly LibraryViewModel _vm;

    public LibraryPage(LibraryViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on every return, so track counts changed on the detail page show here.
        _vm.LoadCommand.Execute(null);
    }
}
