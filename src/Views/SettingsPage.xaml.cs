/*
 * Binds the settings page to the SettingsViewModel handed to its constructor.
 */
using MegaPlayer.ViewModels;

namespace MegaPlayer.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
