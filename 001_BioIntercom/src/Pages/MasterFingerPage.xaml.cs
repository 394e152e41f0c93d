/*
 * Shows a waiting page that polls the app-wide Bluetooth connection until the device reports a
 * master finger, then sets the device clock and opens the main menu. The constructor starts two
 * fire-and-forget async loops: the status poll and an endless finger animation. The poll stops
 * early once OnParentSet marks the page as left.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;
using BioIntercom.Services;
using BioIntercom.Models;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterFingerPage : ContentPage
    {
        private readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;
        private ResponseData responseData = new ResponseData();
        private bool left;

        public MasterFingerPage()
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);

            if (Device.RuntimePlatform.Equals("iOS"))
            {
                try
                {
                    // On iOS, the finger image is scaled relative to the key image's width, and
                    // any exception leaves the scale unchanged.
                    FingerImage.Scale = BioKeyImage.Width * 1.8 / FingerImage.Width;
                }
                catch(Exception) { }
            }

            MasterFinger();
            Animation();
        }

        private async void MasterFinger()
        {
            // Polls every half second until the device reports the master finger or the page is
            // left.
            while (!responseData.MasterFinger && !left)
            {
                // The reply is replaced on each pass, so the loop condition always tests the
                // latest status.
                responseData = await Bluetooth.GetMasterFingerStatus();
                await Task.Delay(500);
            }
            if (left)
            {
                return;
            }

            await Bluetooth.SetClock();
            await Navigation.PushAsync(new MainMenuPage());
        }

        // The page loses its parent when it is popped.
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // A pending status request still finishes before the loop sees this flag.
            left = Parent == null;
        }

        private async void Animation()
        {
            while (true)
            {
                await FingerImage.TranslateTo(0, 140, 1000, Easing.Linear);
                // The target is unchanged, so this holds the image at 140 for three seconds before
                // it snaps back to 100.
                await FingerImage.TranslateTo(0, 140, 3000, Easing.Linear);
                await FingerImage.TranslateTo(0, 100, 200, Easing.Linear);
            }
        }
    }
}
