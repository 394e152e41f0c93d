/*
 * Page that lists User items through a UserViewModel, asks that view model to load users each time
 * the page appears, and on taps pushes a details or add page or pops back.
 */
using BioIntercom.Models;
using BioIntercom.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserPage : ContentPage
    {
        public UserPage()
        {
            InitializeComponent();
            // On iOS, lays the content out inside the safe area.
            this.On<iOS>().SetUseSafeArea(true);

            BindingContext = new UserViewModel();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ((UserViewModel)BindingContext).RequestUsers();
        }

        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            await Navigation.PushAsync(new UserDetailsPage((User)e.Item));
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void AddUserButton(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AddUserPage());
        }
    }
}
