/*
 * Collects a new user's name, which of two relays they may use and whether they are a master
 * finger, then pushes a FingerScanPage carrying those choices. The two relay toggle handlers
 * together keep at least one relay switched on.
 */
using System;
using Acr.Collections;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddUserPage : ContentPage
    {
        public AddUserPage()
        {
            InitializeComponent();

            On<iOS>().SetUseSafeArea(true);

            // Both relays start on, so the at-least-one-relay rule already holds before any
            // toggle.
            Relay1.IsToggled = true;
            Relay2.IsToggled = true;
            MasterfingerSwitch.IsToggled = false;
        }

        async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        async void Relay1_Toggled(object sender, ToggledEventArgs e)
        {
            // Turning the switch back on raises Toggled again, but both switches are then not off,
            // so the handler stops there.
            if(!Relay1.IsToggled && !Relay2.IsToggled)
            {
                Relay1.IsToggled = true;

                await DisplayAlert(BioIntercom.Resources.AppResources.Error, BioIntercom.Resources.AppResources.RelayToggled1, "OK");
            }
        }

        async void Relay2_Toggled(object sender, ToggledEventArgs e)
        {
            if (!Relay1.IsToggled && !Relay2.IsToggled)
            {
                Relay2.IsToggled = true;

                await DisplayAlert(BioIntercom.Resources.AppResources.Error, BioIntercom.Resources.AppResources.RelayToggled1, "OK");
            }
        }

        async void AddFinger_Clicked(object sender, EventArgs e)
        {
            if (UserName.Text.IsEmpty())
            {
                await DisplayAlert(BioIntercom.Resources.AppResources.Error, BioIntercom.Resources.AppResources.AddUserError, "OK");
                return;
            }

            // The two branches differ only in the last argument, which carries the master switch
            // state.
            if (MasterfingerSwitch.IsToggled == false)
                await Navigation.PushAsync(new FingerScanPage(UserName.Text, Relay1.IsToggled, Relay2.IsToggled, false));

            else
                await Navigation.PushAsync(new FingerScanPage(UserName.Text, Relay1.IsToggled, Relay2.IsToggled, true));
        }
    }
}
