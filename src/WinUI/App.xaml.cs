/*
 * Windows entry point: the WinUI application object loads its XAML and builds the app through
 * MauiProgram.CreateMauiApp.
 */
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace MegaPlayer.WinUI
{
    public partial class App : MauiWinUIApplication, IXamlMetadataProvider
    {
        public App()
        {
            this.InitializeComponent();
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
