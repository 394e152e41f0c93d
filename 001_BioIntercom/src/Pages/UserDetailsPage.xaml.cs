/*
 * Code-behind for a page that shows and edits one user, binding its controls to a
 * UserDetailsViewModel and using the app-wide Bluetooth connection. The phone-unlock handlers call
 * the view model's EnrollPhone, store or remove the returned unlock data in application properties
 * keyed by the connected device's UUID, then re-read only the phone-unlock fields. The other
 * handlers save, delete or leave, open a finger-scan page, and stop both relays from being off
 * together.
 */
using System;
using System.Reactive.Linq;
using BioIntercom.Models;
using BioIntercom.Resources;
using BioIntercom.Services;
using BioIntercom.ViewModels;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using Acr.Collections;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserDetailsPage : ContentPage
    {
        /// <summary>
        /// The user this page was opened for; Delete_User hands it to the Bluetooth layer.
        /// </summary>
        private readonly User user;
        /// <summary>
        /// Taken from the running App, so this page shares its connection; its Device supplies the
        /// key for stored unlock data.
        /// </summary>
        private readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;

        public UserDetailsPage(User selected_user)
        {
            user = selected_user;
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);
            // The view model wraps the same user; SaveUser, EnrollPhone and GetUserData all act
            // through it.
            BindingContext = new UserDetailsViewModel(selected_user);

            // Without core function support, the unlock-by-phone area shows a not-supported
            // message and its status, name and buttons are hidden.
            if (!Bluetooth.supportsCoreFunctions)
            {
                UserUnlockByPhoneText.Text = AppResources.FunctionNotSupported;
                UserUnlockByPhoneStatus.IsVisible = false;
                UnlockByPhoneString.IsVisible = false;
                UnlockByPhoneButtons.IsVisible = false;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        async void Delete_User(object sender, EventArgs e)
        {
            await Bluetooth.DeleteUser(user);
            // The page pops only after DeleteUser completes, so an exception there leaves it open.
            await Navigation.PopAsync();
        }

        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            ((UserDetailsViewModel)BindingContext).SaveUser();
            // SaveUser is not awaited here, so the page pops as soon as the call returns.
            await Navigation.PopAsync();
        }

        void CodeEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            //check for unlock string length within allowed bounds
            if (e.NewTextValue.Length < 4)
            {
                // Red marks a code that is too short: "123" shows red, while "1234" turns back to
                // dark grey.
                CodeEntry.TextColor = Color.FromHex("#BC2424");
            }
            else
            {
                CodeEntry.TextColor = Color.FromHex("#404447");
            }
        }

        async void AddPhone_Clicked(object sender, EventArgs e)
        {
            var vm = (UserDetailsViewModel)BindingContext;

            // The prompt is prefilled with this device's name.
            string phone_name = await DisplayPromptAsync(AppResources.AddPhonePrompt1, AppResources.AddPhonePrompt2, "OK", "Cancel", null, -1, null, DeviceInfo.Name);
            if (!phone_name.IsEmpty() && phone_name != "")
            {
                ResponseData responseData = await vm.EnrollPhone(phone_name);

                // Unlock data is stored only when the reply has command byte 0xC7 and exactly 20
                // data bytes; any other reply is ignored.
                if (responseData != null && responseData.Command == 0xC7)
                {
                    //phone has been written succesfully, check if our data has data
                    if (!responseData.Data.IsEmpty() && responseData.Data.Length == 20)
                    {
                        //save out our phone unlock data with peripheral uuid as the key
                        string peripheral_uuid = Bluetooth.Device.Uuid.ToString();
                        // Keying by peripheral UUID gives each lock its own entry, and enrolling
                        // again on the same lock overwrites it.
                        Application.Current.Properties[peripheral_uuid] = responseData.Data;
                        await Application.Current.SavePropertiesAsync();
                    }
                }
            }

            // Runs even when the prompt was dismissed, so the phone fields always reflect what the
            // lock now holds.
            vm.GetUserData(onlyReadUserUnlockByPhone: true);
        }

        async void RemovePhone_Clicked(object sender, EventArgs e)
        {
            var vm = (UserDetailsViewModel)BindingContext;
            //send an empty enrollphone command to clear out unlock by phone
            await vm.EnrollPhone(string.Empty);
            //clear out locally saved version of phone unlock data
            string peripheral_uuid = Bluetooth.Device.Uuid.ToString();
            // Removing a key that was never saved leaves the properties unchanged.
            Application.Current.Properties.Remove(peripheral_uuid);
            await Application.Current.SavePropertiesAsync();

            vm.GetUserData(onlyReadUserUnlockByPhone: true);
        }

        async void ChangePhoneName_Clicked(object sender, EventArgs e)
        {
            var vm = (UserDetailsViewModel)BindingContext;

            // Prefilled with the current phone name; a non-empty answer re-enrolls under that
            // name.
            string phone_name = await DisplayPromptAsync(AppResources.ChangePhoneNamePrompt1, AppResources.ChangePhoneNamePrompt2, "OK", "Cancel", null, -1, null, vm.UnlockByPhoneString);
            if (!phone_name.IsEmpty() && phone_name != "")
            {
                await vm.EnrollPhone(phone_name);
            }
            vm.GetUserData(onlyReadUserUnlockByPhone: true);
        }

        async void AddFingerButton(object sender, EventArgs e)
        {
            UserDetailsViewModel vm = (UserDetailsViewModel)BindingContext;
            await Navigation.PushAsync(new FingerScanPage(vm.User));
        }

        async void Relay1_Toggled(object sender, ToggledEventArgs e)
        {
            //prevent both relays from being off at the same time
            if (!Relay1.IsToggled && !Relay2.IsToggled)
            {
                // Setting IsToggled raises Toggled again, but with this relay back on the check
                // fails, so no second alert appears.
                Relay1.IsToggled = true;
                await DisplayAlert(AppResources.Error, AppResources.RelayToggled1, "OK");
            }
        }

        async void Relay2_Toggled(object sender, ToggledEventArgs e)
        {
            //prevent both relays from being off at the same time
            if (!Relay1.IsToggled && !Relay2.IsToggled)
            {
                // Mirrors Relay1_Toggled: turning Relay2 back on keeps at least one relay on.
                Relay2.IsToggled = true;
                await DisplayAlert(AppResources.Error, AppResources.RelayToggled1, "OK");
            }
        }
    }
}
