/*
 * Reads the two relay time windows from the device once, when the view model is created, and shows
 * them as strings, with "?" when the read fails. IsVisible turns on after the first attempt, so
 * the view appears even when only placeholders are shown.
 */
using System;
using BioIntercom.Models;
using BioIntercom.Services;
using Xamarin.Forms;

namespace BioIntercom.ViewModels
{
    public class RelayViewModel : BaseViewModel
    {

        private string relayValue1;
        private string relayValue2;
        private bool isVisible;

        public string ValueRelay1 {
            get => relayValue1;
            set {
                relayValue1 = value;
                OnPropertyChanged("ValueRelay1");
            }
        }

        public string ValueRelay2 {
            get => relayValue2;
            set {
                relayValue2 = value;
                OnPropertyChanged("ValueRelay2");
            }
        }

        public bool IsVisible {
            get => isVisible;
            set {
                isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;

        bool retried;

        public RelayViewModel()
        {
            Get_RelayTimes();
        }

        public async void Get_RelayTimes()
        {
            ResponseData resp = await Bluetooth.GetTimeWindow();
            // Only a reply with command 12 and data counts. The data holds two 16-bit values, in
            // bytes 0–1 and 2–3, read with BitConverter in the phone's native byte order.
            if (resp.Data != null && resp.Command == 12)
            {
                byte[] time1Bytes = new byte[2];
                byte[] time2Bytes = new byte[2];

                Array.Copy(resp.Data, 0, time1Bytes, 0, 2);
                Array.Copy(resp.Data, 2, time2Bytes, 0, 2);

                // Each raw value is divided by 1000 and formatted in the current culture, so a raw
                // 2500 shows as "2.5", or as "2,5" where the comma is the decimal sign.
                string time1 = Convert.ToString((BitConverter.ToUInt16(time1Bytes, 0) / 1000.0f));

                string time2 = Convert.ToString((BitConverter.ToUInt16(time2Bytes, 0) / 1000.0f));

                ValueRelay1 = time1;
                ValueRelay2 = time2;
            }
            else
            {
                ValueRelay1 = "?";
                ValueRelay2 = "?";
                // On failure the read is retried once at once, and "?" stays on screen when that
                // fails too.
                if (!retried)
                {
                    retried = true;
                    Get_RelayTimes();
                }
            }

            IsVisible = true;
        }
    }
}
