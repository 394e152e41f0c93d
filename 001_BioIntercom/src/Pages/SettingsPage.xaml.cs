/*
 * Settings screen that keeps its choices in the app-wide Properties store and sends the security
 * level and reset code to the Bluetooth connection held by the App. The constructor loads the
 * stored Touch-and-Go state into the switch. Setting that switch raises its Toggled event, so the
 * isPageLoading flag makes Switch_Toggled ignore events until OnAppearing clears it. On iOS the
 * serial number controls are hidden. Confirming the firmware update pushes UpdatePage onto the
 * navigation stack.
 */
using System;
using BioIntercom.Resources;
using BioIntercom.Services;
using BioIntercom.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        private readonly BluetoothConn Bluetooth = (Xamarin.Forms.Application.Current as App).Bluetooth;
        /// <summary>
        /// Stays true from construction until OnAppearing, and is set again briefly while the
        /// switch is reverted in code.
        /// </summary>
        private bool isPageLoading = true;

        public SettingsPage()
        {
            InitializeComponent();
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            Updatedatei.Text = AppResources.FirmwareUpdate + " (v12.9)";

            // The "TouchAndGo" key must already exist and hold a bool, or the lookup or cast
            // throws.
            TouchAndGo.IsToggled = (bool)Application.Current.Properties["TouchAndGo"];

            if (Device.RuntimePlatform.Equals("iOS"))
            {
                SerialNumberHeader.IsVisible = false;
                SerialNumber.IsVisible = false;
                SerialNumberRectangle.IsVisible = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            isPageLoading = false;
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            if (isPageLoading) return;

            if (Device.RuntimePlatform.Equals("Android"))
            {
                if (!e.Value)
                {
                    Xamarin.Forms.Application.Current.Properties["TouchAndGo"] = false;
                    return;
                }
                // Turning the switch on needs background location permission. If permission is
                // missing and the stored value is false, the switch is reverted. If the stored
                // value is already true, execution falls through and true is stored again.
                if (!(await (Xamarin.Forms.Application.Current as App).Bluetooth.CheckForBackgroundLocationPermission()))
                {
                    if (!(bool)Xamarin.Forms.Application.Current.Properties["TouchAndGo"])
                    {
                        await DisplayAlert(AppResources.PermissionDenied, AppResources.TouchAndGoError, "OK");
                        // Raising the flag makes the Toggled event caused by the revert return at
                        // once instead of running this handler again.
                        isPageLoading = true;
                        TouchAndGo.IsToggled = false;
                        isPageLoading = false;
                        return;
                    }
                }

                Application.Current.Properties["TouchAndGo"] = true;
            }
            else if (Device.RuntimePlatform.Equals("iOS"))
            {
                if (!e.Value)
                {
                    Xamarin.Forms.Application.Current.Properties["TouchAndGo"] = false;
                    return;
                }

                Xamarin.Forms.Application.Current.Properties["TouchAndGo"] = true;
            }
        }

        private void OnSliderChanged(object sender, ValueChangedEventArgs e)
        {
            // Snaps the slider to whole numbers. Math.Round rounds half to even, so 2.6 becomes 3
            // and 2.5 becomes 2. Writing the rounded value raises ValueChanged once more, but with
            // a whole number that is left as it is.
            double newStep = Math.Round(e.NewValue / 1.0d);
            (sender as Slider).Value = newStep * 1.0d;
        }

        private async void SoftwareUpdater(object sender, EventArgs e)
        {
            if (await DisplayAlert(AppResources.FirmwareUpdate + " (v12.9)",
                AppResources.FirmwareUpdateStart,
                AppResources.DisplayAlertYes,
                AppResources.DisplayAlertNo))
            {
                await Navigation.PushAsync(new UpdatePage());
            }
        }

        private async void SetSecurityLevel(object sender, EventArgs e)
        {
            Application.Current.Properties["Security"] = (sender as Slider).Value;
            // Convert.ToByte rounds the double and throws OverflowException outside 0–255.
            await Bluetooth.SetSecurity(Convert.ToByte((sender as Slider).Value));
        }

        private async void SetResetCode(object sender, EventArgs e)
        {
            var result = await DisplayPromptAsync(AppResources.SetResetCode1, AppResources.SetResetCode2, "OK", AppResources.DisplayAlertCancel, keyboard: Keyboard.Numeric, initialValue: "", maxLength: 6);

            if (result != null)
            {
                // Cancel returns null and any entry other than six characters is ignored. A valid
                // code is stored and shown before it is sent over Bluetooth.
                if (result.Length == 6)
                {
                    Application.Current.Properties["Resetcode"] = result;
                    ResetCodeLabel.Text = result;

                    await Bluetooth.SetResetCode(result);
                }
            }
        }
    }
}
