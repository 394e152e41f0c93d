/*
 * Lists Bluetooth scan results and, when one is tapped, connects to its device, shows ai and
 * aiLayout, and retries on a timer. Connecting succeeds through the shared connection's
 * OnConnected event, which hides them and opens DeviceConnectedPage. The tap handler and the event
 * handler share hasConnected, taps and the ai running state. That running state is how the event
 * handler tells whether an attempt is pending.
 */
using BioIntercom.ViewModels;
using System;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Plugin.BluetoothLE;
using System.Reactive.Linq;
using Device = Xamarin.Forms.Device;
using BioIntercom.Services;
using BioIntercom.Resources;

using Xamarin.Essentials;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectDevicePage : ContentPage
    {
        bool hasConnected = false;
        /// <summary>
        /// Count of taps so far; each ItemTapped keeps its own number so that earlier,
        /// still-awaiting calls can see they are stale.
        /// </summary>
        int taps;
        readonly BluetoothConn Bluetooth = ((App)Xamarin.Forms.Application.Current).Bluetooth;

        public SelectDevicePage()
        {
            InitializeComponent();
            Bluetooth.OnConnected += OnConnected;

            On<iOS>().SetUseSafeArea(true);
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            SelectDeviceViewModel _viewModel = (SelectDeviceViewModel)BindingContext;

            if (Device.RuntimePlatform.Equals("iOS"))
            {
                await Task.Delay(200);
            }
            _viewModel.RefreshCommand();
        }

        /// <summary>
        /// Total wait is 3 + 3 + 15 = 21 seconds before giving up; retries fire only if still
        /// unconnected at 3 s and 6 s. A later tap takes over, and this one does nothing more.
        /// </summary>
        public async void ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Cleared so that a success from an earlier attempt cannot hold back this attempt's
            // timeout alert.
            hasConnected = false;
            int tap = ++taps;
            ai.IsRunning = true;
            aiLayout.IsVisible = true;
            var deviceConnection = (IScanResult)e.Item;
            var device = deviceConnection.Device;
            Bluetooth.Connect(device, true);

            await Task.Delay(3000);
            if (tap == taps && !Bluetooth.IsConnected)
            {
                Bluetooth.ConnectionChainFix(device, 250);
            }
            await Task.Delay(3000);
            if (tap == taps && !Bluetooth.IsConnected)
            {
                Bluetooth.ConnectionChainFix(device, 350);
            }

            await Task.Delay(15000);

            bool isConnected = ((App)Xamarin.Forms.Application.Current).Bluetooth.IsConnected;

            // Example: tap 1, then tap 2 five seconds later makes taps 2, so tap 1's checks all
            // fail and only tap 2 can alert and disconnect.
            if (tap == taps && !hasConnected && !isConnected)
            {
                ai.IsRunning = false;
                aiLayout.IsVisible = false;
                Bluetooth.DisconnectAll();
                await DisplayAlert(AppResources.SelectDeviceDisplayAlert1, AppResources.SelectDeviceDisplayAlert2, "OK");
            }
        }

        private void OnConnected(object sender, bool connected)
        {
            // Connection events are ignored unless ai is running, that is, between a tap and its
            // success or timeout; the connected value is not checked.
            if (!ai.IsRunning){
                return;
            }
            // The UI changes and navigation are marshalled onto the main thread.
            MainThread.BeginInvokeOnMainThread((Action)(async () =>{
                ai.IsRunning = false;
                aiLayout.IsVisible = false;
                // Stops the pending ItemTapped timeout from disconnecting and alerting.
                hasConnected = true;
                Bluetooth.logOut = true;
                await Navigation.PushAsync(new DeviceConnectedPage());
            }));
        }
    }
}
