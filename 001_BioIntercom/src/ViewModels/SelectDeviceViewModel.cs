/*
 * Scans for nearby Bluetooth devices and lists the named ones for the device selection page,
 * strongest signal first. Open connections are dropped both when the view model is created and
 * before each scan.
 */
using BioIntercom.Models;
using BioIntercom.Services;
using System;
using System.Linq;
using System.Windows.Input;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using BioIntercom.Pages;

namespace BioIntercom.ViewModels
{
    public class SelectDeviceViewModel: BaseViewModel
    {
        public ObservableCollection<IScanResult> Devices { get; set; }
        public ICommand Refresh { get; set; }

        bool _isRefreshing;
        bool _isBusy;

        public bool IsRefreshing {
            get => _isRefreshing;
            set
            {
                _isRefreshing = value;
                OnPropertyChanged("IsRefreshing");
            }
        }

        public SelectDeviceViewModel()
        {
            (Application.Current as App).Bluetooth.DisconnectAll();
            Devices = new ObservableCollection<IScanResult>();

            Refresh = new Command(RefreshCommand);
        }

        public async void RefreshCommand()
        {
            // _isBusy stops a second Refresh from starting a scan while one runs; every exit
            // resets it together with IsRefreshing.
            if (_isBusy)
            {
                return;
            }

            _isBusy = true;

            Devices.Clear();

            bool granted = await (Application.Current as App).Bluetooth.CheckPermissionsAsync();
            if (!granted)
            {
                IsRefreshing = false;
                _isBusy = false;
                return;
            }

            (Application.Current as App).Bluetooth.DisconnectAll();

            ObservableCollection<IScanResult> list = new ObservableCollection<IScanResult>();

            try
            {
                // Scans for 2000 with no filter. If the scan throws, the error is written to the
                // console and the empty list stays, so the page shows no devices.
                list = await (Application.Current as App).Bluetooth.Scan(2000, null);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            // Ordering by descending Rssi puts the strongest signal first, and devices with no
            // name are left out.
            foreach (var item in list.OrderByDescending(o => o.Rssi))
            {
                if (item.Device != null)
                {
                    if (item.Device.Name != null && !string.IsNullOrEmpty(item.Device.Name))
                    {
                        Devices.Add(item);
                    }
                }
            }

            IsRefreshing = false;
            _isBusy = false;
        }
    }
}
