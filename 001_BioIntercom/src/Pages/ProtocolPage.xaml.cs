/*
 * Shows the protocol screen with a new ProtocolViewModel, keeps content inside the iOS safe area,
 * and goes back when the back button is clicked.
 */
using BioIntercom.Resources;
using BioIntercom.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProtocolPage : ContentPage
    {
        public ProtocolPage()
        {
            InitializeComponent();
            BindingContext = new ProtocolViewModel();
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            // Pops this page off the navigation stack, returning to the page that pushed it.
            await Navigation.PopAsync();
        }
    }
}
