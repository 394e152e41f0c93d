/*
 * Sets up the app: the constructor keeps the given byte array, registers the message service,
 * creates the shared BluetoothConn that the view models read through Application.Current, seeds
 * default stored properties and opens the device selection page. The lifecycle hooks manage the
 * background service. OnStart and OnResume stop it and drop every connection. OnSleep saves the
 * properties and then either starts the service or disconnects, depending on the TouchAndGo flag.
 */
using Xamarin.Forms.Xaml;
using BioIntercom.Pages;
using BioIntercom.Services;
using BioIntercom.Models;
using Plugin.BluetoothLE;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BioIntercom {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application {

        public byte[] bytedata;

        public BluetoothConn Bluetooth {
            get; set;
        }

        public App(byte[] tobytedata) {

            bytedata = tobytedata;
            InitializeComponent();
            DependencyService.Register<IMessageService, MessageService>();

            if (Bluetooth == null) {
                Bluetooth = new BluetoothConn();
            }

            // These defaults ensure that later reads of "Devices" as a JSON string and of
            // "TouchAndGo" as a bool find the key; values already stored are kept.
            if (!Current.Properties.ContainsKey("Devices")) {
                string newval = JsonConvert.SerializeObject(new Dictionary<string, Guid>());
                Current.Properties.Add("Devices", newval);
            }

            if (!Current.Properties.ContainsKey("TouchAndGo")) {
                Current.Properties.Add("TouchAndGo", true);
            }

            MainPage = new NavigationPage(new SelectDevicePage());
        }

        protected override void OnStart() {

            base.OnStart();
            DependencyService.Resolve<IBackgroundService>().Stop();
            Bluetooth?.DisconnectAll();
        }

        protected override void OnSleep() {

            base.OnSleep();
            Current.SavePropertiesAsync();

            if ((bool)Current.Properties["TouchAndGo"]) {
                DependencyService.Resolve<IBackgroundService>().Start();
            }
            else {
                Bluetooth.Disconnect();
            }
        }

        protected override async void OnResume() {

            base.OnResume();
            DependencyService.Resolve<IBackgroundService>().Stop();
            // Going back to the root page, the SelectDevicePage set in the constructor, before
            // disconnecting leaves the user on device selection.
            await MainPage.Navigation.PopToRootAsync();
            Bluetooth?.DisconnectAll();
        }
    }
}
