/*
 * Main menu page that shares the app-wide Bluetooth connection. It shows a busy indicator while
 * device info is fetched at construction, pushes a new sub-page for each tapped entry, and logs
 * out either from its menu entry or after the back button is confirmed.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainMenuPage : ContentPage
    {
        /// <summary>
        /// Read from Application.Current when the page is built, so the App instance and its
        /// Bluetooth object must already exist.
        /// </summary>
        readonly Services.BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;

        public MainMenuPage()
        {
            InitializeComponent();

            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetUseSafeArea(true);

            // Not awaited, so the constructor returns while the fetch is still running.
            GetDeviceInfoAsync();
        }

        private async void GetDeviceInfoAsync()
        {
            ai.IsRunning = true;
            aiLayout.IsVisible = true;

            await Bluetooth.GetDeviceInfo();

            ai.IsRunning = false;
            aiLayout.IsVisible = false;
        }

        protected override bool OnBackButtonPressed()
        {
            BackButtonDialog();
            // Returning true consumes the back press, so the page stays unless the dialog leads to
            // a logout.
            return true;
        }

        private async void BackButtonDialog()
        {
            var action = await DisplayAlert(BioIntercom.Resources.AppResources.BackButtonDialog1, BioIntercom.Resources.AppResources.BackButtonDialog2, "JA", "ABBRECHEN");
            // DisplayAlert returns true only for the first ("JA") button; cancelling does nothing.
            if(action)
            {
                Bluetooth.LogOut();
            }
        }

        private async void User_Tapped(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new UserPage());
        }

        private async void Log_Tapped(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new ProtocolPage());
        }

        private async void RelayTime_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new RelayTimePage());
        }

        private async void Settings_Tapped(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new SettingsPage());
        }

        private void LogOut_Tapped(object sender, System.EventArgs e)
        {
            Bluetooth.LogOut();
            // Not awaited and shown on the application's current main page, after LogOut has
            // already run.
            Application.Current.MainPage.DisplayAlert(BioIntercom.Resources.AppResources.LogOut1, BioIntercom.Resources.AppResources.LogOut2, "OK");
        }
    }
}
