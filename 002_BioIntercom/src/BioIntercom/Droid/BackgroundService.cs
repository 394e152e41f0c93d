/*
 * Keeps a Bluetooth link to a beacon alive from an Android foreground service, scanning again
 * whenever the link drops. The Forms side gets an instance through the DependencyService
 * registration and calls Start or Stop. Android then creates its own instance: OnCreate posts the
 * ongoing notification and raises the shared running flag, and OnStartCommand then launches the
 * polling loop. The loop checks that flag on each pass, so Stop, OnDestroy or the notification's
 * stop action end it by clearing the flag once the pass in progress finishes. The Bluetooth
 * connection object comes from the running App and is shared with it.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Runtime;
using BioIntercom.Services;
using BioIntercom.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using Android.OS;
using Xamarin.Forms;
using Plugin.BluetoothLE;
using static Android.Provider.Settings;
using Android.Content.PM;
using AndroidX.Core.App;

[assembly: Dependency(typeof(BioIntercom.Droid.BackgroundService))]
namespace BioIntercom.Droid
{
    [Service(ForegroundServiceType = ForegroundService.TypeConnectedDevice)]
    public class BackgroundService : Service, IBackgroundService
    {
        /// <summary>
        /// Static because the instance the Forms code calls Start and Stop on is not the one
        /// Android creates to run the service, and both must see one flag.
        /// </summary>
        public static bool IsForegroundServiceRunning = false;
        readonly string channelId = "ForegroundServiceChannel";
        private const int ServiceNotificationId = 1001;
        // wartezeit bis scannen
        private const int ConnectionRetryInterval = 6000;

        /// <summary>
        /// Resolved once at construction from the running Forms App; null when the system starts
        /// the service again with no App loaded.
        /// </summary>
        BluetoothConn Bluetooth = (Xamarin.Forms.Application.Current as App)?.Bluetooth;

        /// <summary>
        /// Returning null means clients cannot bind; the service is only started with intents.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {

            // The notification's stop action sends this action, and a service with no App has no
            // link to keep; after Stop the flag is false, so the loop started below exits
            // immediately.
            if (intent?.Action == "StopForegroundService" || Bluetooth == null)
            {
                Stop();
            }
            Task.Run(async () =>
            {

                while (IsForegroundServiceRunning)
                {

                    // While connected there is nothing to do but wait 6000 ms and check again; a
                    // null Device is treated as not connected and falls through to the checks
                    // below.
                    if (Bluetooth.Device?.IsConnected() == true)
                    {
                        //wartezeit bis scannen
                        Java.Lang.Thread.Sleep(ConnectionRetryInterval);
                        continue;
                    }

                    else if (
                        // bt aus
                        CrossBleAdapter.Current.Status == AdapterStatus.PoweredOff)
                    {
                        //wartezeit bis scannen
                        Java.Lang.Thread.Sleep(ConnectionRetryInterval);
                        continue;
                    }
                    else
                    {
                        // scan für adapter
                        Bluetooth.Disconnect();
                        // Any stale link is dropped first so the scan starts clean. If the scan
                        // returns null, this pass just waits and the next pass scans again.
                        var foundDevice = await Bluetooth.ScanBeacon(500);
                        if (foundDevice != null)
                        {
                            Bluetooth.Connect(Bluetooth.Device, false);
                        }
                        //wartezeit bis scannen
                        Java.Lang.Thread.Sleep(ConnectionRetryInterval);
                    }

                }

            });

            return base.OnStartCommand(intent, flags, startId);
        }

        public override void OnCreate()
        {
            // Button für Stopp des Hintergrunddienstes
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            // Notification channels exist only from Android 8.0 (API 26); older versions post the
            // notification without creating one.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(channelId, channelId, NotificationImportance.Low);
                notificationManager.CreateNotificationChannel(channel);
            }

            Intent stopIntent = new Intent(this, typeof(BackgroundService));
            stopIntent.SetAction("StopForegroundService");
            // Routes the stop button back into this service's OnStartCommand with the
            // StopForegroundService action. Immutable is set because newer Android versions
            // require every pending intent to declare its mutability.
            PendingIntent stopPendingIntent = PendingIntent.GetService(this, 1, stopIntent, PendingIntentFlags.Immutable);

            string Text = "Touch-and-Go is active.";
            if (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de")
            {
                Text = "Touch-and-Go ist aktiv.";
            }

            var notification = new AndroidX.Core.App.NotificationCompat.Builder(this, channelId)
                .SetContentTitle("ZenlaNia Kombi 4-in-1")
                .SetSmallIcon(Resource.Mipmap.appicon)
                .SetContentText(Text)
                .SetPriority(NotificationCompat.PriorityHigh)
                .SetOngoing(true)
                .SetChannelId(channelId)
                .SetAutoCancel(true)
                .AddAction(Resource.Drawable.ic_close, "Stop Touch-and-Go", stopPendingIntent);


            // Up to API 33 the two-argument overload is used; above that, the connected-device
            // type is passed to match the attribute on the class.
            if ((int)Build.VERSION.SdkInt <= 33)
            {
                StartForeground(ServiceNotificationId, notification.Build());
            }
            else
            {
                StartForeground(ServiceNotificationId, notification.Build(), ForegroundService.TypeConnectedDevice);
            }

            // Set here because Android runs OnCreate before OnStartCommand, so the loop starts
            // with the flag already true.
            IsForegroundServiceRunning = true;

            base.OnCreate();
        }

        public override void OnDestroy()
        {
            IsForegroundServiceRunning = false;
            Bluetooth?.Disconnect();
            base.OnDestroy();
        }

        public void Start()
        {
            Intent startIntent = new Intent(Android.App.Application.Context, typeof(BackgroundService));
            // StartForegroundService obliges the service to call StartForeground shortly after it
            // starts, which OnCreate does.
            Android.App.Application.Context.StartForegroundService(startIntent);
        }

        public void Stop()
        {
            IsForegroundServiceRunning = false;
            Bluetooth?.Disconnect();
            Intent intentService = new Intent(Android.App.Application.Context, typeof(BackgroundService));
            // StopService makes Android call OnDestroy on a running instance, which clears the
            // flag and disconnects once more.
            Android.App.Application.Context.StopService(intentService);
        }
    }
}
