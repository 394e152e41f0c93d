/*
 * Android entry activity that configures the window, initializes Xamarin.Essentials and
 * Xamarin.Forms, and only then gates startup on Bluetooth permissions. Start builds the Forms App,
 * passing the bytes of a file shared to the app through an ActionSend octet-stream intent, or
 * null. It then asks the user to enable Bluetooth and location, and has the shared Bluetooth
 * object request background location access. Start is reached either straight from OnCreate or,
 * after the permission dialog, from OnRequestPermissionsResult. OnResume stops BackgroundService
 * whenever its static running flag is set.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Bluetooth;
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using BioIntercom.Services;
using AndroidX.AppCompat.App;

namespace BioIntercom.Droid
{
    [Activity(Label = "ZenlaNia Kombi 4-in-1", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.UiMode | Android.Content.PM.ConfigChanges.ScreenLayout | Android.Content.PM.ConfigChanges.SmallestScreenSize)]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, Categories = new[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "application/octet-stream")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            RequestedOrientation = ScreenOrientation.Portrait;
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Window.SetStatusBarColor(Android.Graphics.Color.Transparent);
            base.OnCreate(savedInstanceState);

            // The status checked here is BluetoothConnect, despite the variable name. Below API 29
            // Start runs without any check. From API 29 on, a missing grant triggers a request
            // with code 1, and Start is deferred to OnRequestPermissionsResult.
            Permission location = CheckSelfPermission(Android.Manifest.Permission.BluetoothConnect);
            if ((int)Build.VERSION.SdkInt < 29)
            {
                Start();
            }
            else
            {
                if (location != Permission.Granted)
                {
                    // On API 31+, only the first entry, BluetoothConnect, decides whether Start
                    // runs once the results come back.
                    RequestPermissions(new string[] { Android.Manifest.Permission.BluetoothConnect, Android.Manifest.Permission.BluetoothScan, Android.Manifest.Permission.AccessFineLocation }, 1);
                }
                else
                {
                    Start();
                }
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The flag is static and is cleared right after stopping, so later resumes don't send
            // another stop request.
            if (BackgroundService.IsForegroundServiceRunning)
            {
                Intent serviceIntent = new Intent(this, typeof(BackgroundService));
                StopService(serviceIntent);
                BackgroundService.IsForegroundServiceRunning = false;
            }
        }

        void Start()
        {
            // Stays null when the activity was not opened by a matching share, and App then
            // receives null.
            byte[] binaryFile = null;
            if (Intent.Action == Android.Content.Intent.ActionSend && Intent.Type == "application/octet-stream")
            {
                // The stream extra is read as a Uri, through the typed overload from API 33 on; the
                // whole file is copied into memory before the app is built.
                var resultUri = (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu
                    ? Intent.GetParcelableExtra(Android.Content.Intent.ExtraStream, Java.Lang.Class.FromType(typeof(Android.Net.Uri)))
                    : Intent.GetParcelableExtra(Android.Content.Intent.ExtraStream)) as Android.Net.Uri;
                using (var stream = base.ContentResolver.OpenInputStream(resultUri))
                {
                    var memoryStream = new System.IO.MemoryStream();
                    stream.CopyTo(memoryStream);
                    binaryFile = memoryStream.ToArray();
                }
            }
            // The app has to be loaded before CheckForBluetooth, because its dialogs use
            // Application.Current.MainPage, and because the next lines cast Application.Current to
            // App.
            LoadApplication(new App(binaryFile));
            Window.SetStatusBarColor(Android.Graphics.Color.Argb(255, 0, 0, 0));

            CheckForBluetooth();

            var bl = (Xamarin.Forms.Application.Current as App).Bluetooth;
            bl.RequestBackgroundLocationPermission();
        }

        // Being async void, this returns to Start at its first await, so the background location
        // request runs while a dialog may still be open. The location check only runs after the
        // Bluetooth dialog has been answered, or immediately when no adapter exists or Bluetooth
        // is already on.
        async void CheckForBluetooth()
        {
            var manager = GetSystemService(Context.BluetoothService) as BluetoothManager;
            var adapter = manager.Adapter;
            if (adapter != null)
            {
                if (!adapter.IsEnabled)
                {
                    string notEnabledText = "Bluetooth not enabled";
                    string dontBeAbleText = "Bluetooth must be enabled for the app to perform its functions. Enable Bluetooth?";
                    string yesText = "YES";
                    string noText = "NO";
                    // German texts are used only when the UI language code is "de"; every other
                    // language gets English.
                    if (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de")
                    {
                        notEnabledText = "Bluetooth nicht aktiviert";
                        dontBeAbleText = "Bluetooth muss aktiviert sein, damit die App ihre Funktionen erfüllen kann. Bluetooth aktivieren?";
                        yesText = "JA";
                        noText = "NEIN";
                    }

                    bool shouldEnableBluetooth = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(notEnabledText, dontBeAbleText, yesText, noText);
                    if (shouldEnableBluetooth)
                    {
                        // The system enable request is started without waiting for its result.
                        Intent enableBtIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
                        StartActivity(enableBtIntent);
                    }
                }
            }

            var locationManager = (Android.Locations.LocationManager)global::Android.App.Application.Context.GetSystemService(Context.LocationService);
            var gpsEnabled = locationManager.IsProviderEnabled(Android.Locations.LocationManager.GpsProvider);
            // Only the GPS provider is tested, so location counts as off whenever GPS is disabled,
            // even if other providers are on.
            if (!gpsEnabled)
            {
                string notEnabledText = "Location not enabled";
                string dontBeAbleText = "Location must be enabled for the app to be able to access Bluetooth. Go to location settings?";
                string yesText = "YES";
                string noText = "NO";
                if (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de")
                {
                    notEnabledText = "Standort nicht aktiviert";
                    dontBeAbleText = "Standort muss aktiviert sein, damit die App auf Bluetooth zugreifen kann. Zu den Standort-Einstellungen gehen?";
                    yesText = "JA";
                    noText = "NEIN";
                }

                bool shouldEnablePositioning = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(notEnabledText, dontBeAbleText, yesText, noText);
                if (shouldEnablePositioning)
                {
                    Intent intent = new Intent();
                    intent.SetAction(Android.Provider.Settings.ActionLocationSourceSettings);
                    // NewTask is needed because the activity is started from the application
                    // context, not from this activity.
                    intent.AddFlags(ActivityFlags.NewTask);
                    global::Android.App.Application.Context.StartActivity(intent);
                }
            }

        }
        
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // On API 31+, Start runs only for request code 1 with a first grant of Granted;
            // otherwise it is not called. On API 29 and 30, Start runs whatever the outcome. For
            // example, a denial on API 30 still loads the app.
            if ((int)Build.VERSION.SdkInt >= 31)
            {
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted && requestCode == 1)
                {
                    Start();
                }
            }
            else
            {
                Start();
            }
        }
    }
}
