using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BioIntercom.Droid;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Xunit;

namespace BioIntercom.Tests
{
    /// <summary>J1 start, J2 find readers, J3 connect, J17 Touch-and-Go.</summary>
    public class StartTests
    {
        /// <summary>
        /// The nameless entry has the strongest signal, so the scan test shows that it is filtered
        /// out rather than merely sorted last.
        /// </summary>
        const string ThreeReaders = "[{\"name\": \"Front door\", \"rssi\": -70}, {\"name\": \"\", \"rssi\": -40}, {\"name\": \"Back door\", \"rssi\": -50}]";

        [Fact]
        public void StartAsksThePermissionsThenLoadsTheAppWithTheSharedFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            // The shared file is read on either side of API 33.
            foreach (int api in new[] { 32, 34 })
            using (var s = new Session(allow: false, configure: options => { options.ShareFile = file; options.Api = api; }))
            {
                // With allow: false, each runtime permission prompt is expected by name and
                // allowed, in this order.
                foreach (var permission in new[] { "BLUETOOTH_CONNECT", "BLUETOOTH_SCAN", "ACCESS_FINE_LOCATION" })
                {
                    s.Expect(permission);
                    s.Answer("Allow");
                }
                s.Expect("Background location");
                s.Answer("Deny");
                s.Expect("Door reader 7020");
                Assert.Equal(new byte[] { 1, 2, 3 }, ((App)s.App).bytedata);
            }
            File.Delete(file);
        }

        [Fact]
        public void RefusedPermissionsLeaveTheAppUnloaded()
        {
            using var s = new Session(allow: false, configure: options => options.DenyPermissions = true);
            Thread.Sleep(1500);
            Assert.Null(s.App);

            // The system starts the Touch-and-Go service again with no App: it stops.
            Android.App.Application.Context.StartForegroundService(new Android.Content.Intent(Android.App.Application.Context, typeof(BackgroundService)));
            Thread.Sleep(500);
            Assert.False(BackgroundService.IsForegroundServiceRunning);
            Assert.Contains("service stopped", s.Phone.Transcript);
        }

        [Fact]
        public void BluetoothAndLocationOffArePromptedInGermanAndJaOpensTheirSettings()
        {
            using var s = new Session(allow: false, configure: options =>
            {
                options.BluetoothOff = true;
                options.LocationOff = true;
                options.Language = "de";
            });
            // The three runtime permissions are allowed; the German Bluetooth prompt then comes
            // before the background-location prompt, and the location prompt comes after it.
            s.Answer("Allow", "Allow", "Allow");
            s.Expect("Bluetooth nicht aktiviert");
            s.Answer("JA");
            s.Expect("Background location");
            s.Answer("Deny");
            s.Expect("Standort nicht aktiviert");
            s.Answer("JA");
            // Each JA must launch its settings screen, seen in the transcript as the location
            // settings and Bluetooth enable intent actions.
            Assert.True(Session.WaitUntil(() => s.Phone.Transcript.Contains("android.settings.LOCATION_SOURCE_SETTINGS")));
            Assert.Contains("android.bluetooth.adapter.action.REQUEST_ENABLE", s.Phone.Transcript);
        }

        [Fact]
        public void ScanListsOnlyNamedReadersStrongestFirst()
        {
            using var s = new Session(ThreeReaders);
            s.Expect("Front door");
            string screen = s.Screen;
            // Back door at -50 must be printed above Front door at -70, and no line may carry the
            // id ending 7102.
            Assert.True(screen.IndexOf("Back door  00000000-0000-0000-0000-001a7dda7103  -50") < screen.IndexOf("Front door  00000000-0000-0000-0000-001a7dda7101  -70"), screen);
            Assert.DoesNotContain("001a7dda7102", screen);
        }

        [Fact]
        public void RefusedLocationGivesAnEmptyListAndStopsTheSpinner()
        {
            using var s = new Session(allow: false);
            // The first two permission prompts are allowed and the next three refused, which must
            // lead to the location notice.
            s.Answer("Allow", "Allow", "Deny", "Deny", "Deny");
            s.Expect("Without location access");
            s.Answer("OK");
            // Pulling to refresh brings one more prompt; refusing it must give the same notice, a
            // stopped spinner and an empty list.
            s.Phone.Input("pull");
            s.Answer("Deny");
            s.Expect("Without location access");
            s.Answer("OK");
            Assert.True(Session.WaitUntil(() => !s.Screen.Contains("(refreshing)")), s.Screen);
            Assert.DoesNotContain("Door reader 7020", s.Screen);
        }

        [Fact]
        public void TappingAReaderConnectsShowsItsNameAndRemembersIt()
        {
            using var s = new Session(ThreeReaders);
            s.Connect("Back door");
            // Devices is stored as JSON mapping each reader's name to its Uuid; Readers[2] is Back
            // door in ThreeReaders.
            var known = JsonConvert.DeserializeObject<Dictionary<string, Guid>>((string)s.App.Properties["Devices"]);
            Assert.Equal(s.Phone.Adapter.Readers[2].Uuid, known["Back door"]);
        }

        [Fact]
        public void AStalledConnectIsRetried()
        {
            using var s = new Session();
            s.Expect(s.Reader.Name);
            s.Phone.Input("away");
            s.Tap(s.Reader.Name);
            // Four seconds is short of the 6 s retry, so nothing may be connected yet; the 5 s
            // wait after near covers the retry.
            Thread.Sleep(4000);
            Assert.DoesNotContain("Connected to", s.Screen);
            s.Phone.Input("near");
            // Only the retry at 6 s can bring the link up: the first attempt stalled for good.
            s.Expect("Connected to Door reader 7020", 5);
        }

        [Fact]
        public void WithoutALinkIn21SecondsTheConnectGivesUp()
        {
            using var s = new Session();
            s.Expect(s.Reader.Name);
            s.Phone.Input("away");
            s.Tap(s.Reader.Name);
            // At 17 s the attempt must still be running; the 8 s wait then catches the failure
            // between 17 s and 25 s, around the 21 s limit.
            Thread.Sleep(17000);
            Assert.DoesNotContain("Connection failed", s.Screen);
            s.Expect("Connection failed", 8);
            Assert.Contains("== SelectDevicePage", s.Screen);
        }

        [Fact]
        public void ALinkThatDropsReturnsTheAppToTheDeviceList()
        {
            using var s = new Session();
            s.SignIn();
            // Taking the reader out of range after sign-in must raise the lost-link notice and
            // leave the device list showing.
            s.Phone.Input("away");
            s.Expect("The connection to the reader was lost.");
            Assert.Contains("== SelectDevicePage", s.Screen);
        }

        [Fact]
        public void TouchAndGoReconnectsInTheBackgroundAndTheForegroundStopsIt()
        {
            using var s = new Session();
            s.Connect();
            // Sending the app to the background with a link up starts Touch-and-Go, shown by its
            // notification action.
            s.Phone.Input("home");
            s.Expect("Stop Touch-and-Go");
            s.Phone.Input("away");
            Assert.True(Session.WaitUntil(() => s.Reader.Status == ConnectionStatus.Disconnected));
            s.Phone.Input("near");
            Assert.True(Session.WaitUntil(() => s.Reader.Status == ConnectionStatus.Connected, 15));
            // Opening the app again must end Touch-and-Go: back on the list, link dropped,
            // notification gone and service stopped.
            s.Phone.Input("open");
            s.Expect("== SelectDevicePage");
            Assert.True(Session.WaitUntil(() => s.Reader.Status == ConnectionStatus.Disconnected));
            Assert.DoesNotContain("Stop Touch-and-Go", s.Screen);
            Assert.False(BackgroundService.IsForegroundServiceRunning);
        }

        [Fact]
        public void TheNotificationsStopActionEndsTouchAndGo()
        {
            using var s = new Session();
            s.Connect();
            s.Phone.Input("home");
            s.Expect("Stop Touch-and-Go");
            // The notification's stop action must end the service and drop the link.
            s.Phone.Input("stop");
            Assert.True(Session.WaitUntil(() => !s.Screen.Contains("Stop Touch-and-Go")), s.Screen);
            Assert.False(BackgroundService.IsForegroundServiceRunning);
            Assert.True(Session.WaitUntil(() => s.Reader.Status == ConnectionStatus.Disconnected));
            // The app has taken the drop before the next phone starts.
            Assert.True(Session.WaitUntil(() => !((App)s.App).Bluetooth.logOut));
        }

        [Fact]
        public void WithTouchAndGoOffGoingToTheBackgroundOnlyDropsTheLink()
        {
            using var s = new Session();
            s.SignIn();
            s.Tap("Settings");
            s.Expect("Touch-and-Go");
            // Tapping the switch printed as on turns Touch-and-Go off, which is stored in the
            // app's TouchAndGo property.
            s.Tap("on");
            Assert.False((bool)s.App.Properties["TouchAndGo"]);
            s.Phone.Input("home");
            Assert.True(Session.WaitUntil(() => s.Reader.Status == ConnectionStatus.Disconnected));
            Thread.Sleep(500);
            Assert.DoesNotContain("Stop Touch-and-Go", s.Screen);
        }
    }
}
