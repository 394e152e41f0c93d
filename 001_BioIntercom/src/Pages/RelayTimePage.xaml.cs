/*
 * Lets the user set two relay time windows in seconds and sends each one as milliseconds over the
 * app-wide Bluetooth connection. When an entry is completed, its text is parsed and clamped to
 * 0–65 seconds. The text is corrected if needed, and the value is written to window 0 or window 1.
 */
using Acr.Collections;

using BioIntercom.Services;
using BioIntercom.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RelayTimePage : ContentPage
    {
        /// <summary>
        /// Taken from the running App instance, so Application.Current must be an App when the page
        /// is built.
        /// </summary>
        private readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;
        public RelayTimePage()
        {
            InitializeComponent();

            BindingContext = new RelayViewModel();

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
        }

        private async void BackButton_Clicked(System.Object sender, System.EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void Entry_Completed1(System.Object sender, System.EventArgs e)
        {
            Entry entry = sender as Entry;
            float value = 0;

            // On empty or unparsable text, TryParse leaves value at 0, so the text resets and 0 is
            // written.
            if (entry.Text.IsEmpty() || !float.TryParse(entry.Text, out value))
            {
                entry.Text = "0";
            }

            // 65 seconds is 65000 ms, which fits in a ushort (max 65535); for example, 2.5 becomes
            // 2500.
            if (value <= 65 && value >= 0)
            {
                await Bluetooth.WriteTimeWindow(0, System.Convert.ToUInt16(value * 1000));
            }
            else if (value < 0)
            {
                entry.Text = "0";
                await Bluetooth.WriteTimeWindow(0, 0);
            }
            else
            {
                entry.Text = "65";
                await Bluetooth.WriteTimeWindow(0, 65 * 1000);
            }
        }

        /// <summary>
        /// Same flow as Entry_Completed1, but it writes window index 1.
        /// </summary>
        private async void Entry_Completed2(System.Object sender, System.EventArgs e)
        {
            Entry entry = sender as Entry;
            float value = 0;

            if (entry.Text.IsEmpty() || !float.TryParse(entry.Text, out value))
            {
                entry.Text = "0";
            }

            if (value <= 65 && value >= 0)
            {
                await Bluetooth.WriteTimeWindow(1, System.Convert.ToUInt16(value * 1000));
            }
            else if (value < 0)
            {
                entry.Text = "0";
                await Bluetooth.WriteTimeWindow(1, 0);
            }
            else
            {
                entry.Text = "65";
                await Bluetooth.WriteTimeWindow(1, 65 * 1000);
            }
        }
    }
}
