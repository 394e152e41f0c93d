/*
 * Runs a fingerprint enrollment over a Bluetooth link. A constructor asks the device for free
 * template IDs, keeps the reply bytes in Data and sends the first Enroll. Every reply comes in
 * through the shared OnResponse event to Bluetooth_OnRespose, which keeps only command 0x20
 * replies, moves the progress bar and sends the next Enroll until the sequence ends. It then
 * writes the user name, and for a new user the relay flags, and pops two pages.
 * Bluetooth.isBioKey7020 selects the sequence: one is driven by byte 9 of the reply and the other
 * by counterBioKey2040.
 */
using BioIntercom.Models;
using BioIntercom.Resources;
using BioIntercom.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FingerScanPage : ContentPage
    {
        #region Properties

        /// <summary>
        /// Read from the running App when the page is built, so every page uses the same connection
        /// and the same OnResponse event.
        /// </summary>
        private readonly BluetoothConn Bluetooth = (Xamarin.Forms.Application.Current as App).Bluetooth;
        private readonly User User;
        /// <summary>
        /// Every Enroll call resends these bytes; on the non-7020 path bytes 8 and 9 are zeroed on
        /// each reply before resending.
        /// </summary>
        private byte[] Data;
        private bool Enrolling;
        /// <summary>
        /// Counts Enroll steps for the progress bar, divided by 7 on the BioKey7020 path and by 8
        /// on the other.
        /// </summary>
        private int n;
        /// <summary>
        /// Runs from 1 up to 8 on the non-7020 path; reaching 8 ends enrollment and sets it back to
        /// 1.
        /// </summary>
        private int counterBioKey2040 = 1;
        /// <summary>
        /// Set by the cancel button; once true the BioKey7020 path stops reacting to replies.
        /// </summary>
        public bool cancel;
        private readonly bool newUser;
        /// <summary>
        /// Both default to true and are overwritten only by the new-user constructor; they are read
        /// only when newUser is set.
        /// </summary>
        private readonly bool setRelay1 = true;
        private readonly bool setRelay2 = true;

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Subscribes to nothing and starts no enrollment, so this page only shows its layout.
        /// </summary>
        public FingerScanPage()
        {
            InitializeComponent();
            SetPagePadding();
            cancel = false;
        }

        public FingerScanPage(string name, bool relay1, bool relay2, bool isMasterfinger = false)
        {
            InitializeComponent();
            SetPagePadding();

            this.User = new User();
            this.User.SetName(name);
            // Subscribing before the start call lets the replies to the first Enroll reach the
            // handler.
            Bluetooth.OnResponse += Bluetooth_OnRespose;
            newUser = true;

            this.setRelay1 = relay1;
            this.setRelay2 = relay2;

            // A master finger takes its IDs from GetFreeIDsV3 instead of V1; both store the reply
            // on the new user.
            if (!isMasterfinger)
            {
                StartEnrollV1();
            }
            else
            {
                StartEnrollV3();
            }
        }

        /// <summary>
        /// For an existing user, V2 receives the user and User.Data is left unchanged.
        /// </summary>
        public FingerScanPage(User user)
        {
            InitializeComponent();
            SetPagePadding();

            User = user;
            Bluetooth.OnResponse += new EventHandler<ResponseData>(Bluetooth_OnRespose);
            newUser = false;

            StartEnrollV2();
        }

        #endregion Constructor

        #region Method

        private void SetPagePadding()
        {
            base.On<iOS>().SetUseSafeArea(true);
            if (Device.RuntimePlatform.Equals("iOS"))
            {
                this.MainStackLayout.Padding = new Thickness(0, 20, 0, 0);
            }
        }

        /// <summary>
        /// As async void it cannot be awaited, so the constructor returns before any reply arrives.
        /// On a null, timed-out or empty reply it only shows an alert, and the page stays open with
        /// no Enroll sent.
        /// </summary>
        private async void StartEnrollV1()
        {
            ResponseData response = await Bluetooth.GetFreeIDsV1();

            if (response == null || response.Timeout || response.Data == null)
            {
                await DisplayAlert(AppResources.Error, AppResources.NoFreeTemplates, "OK");
                return;
            }
            else
            {
                Data = response.Data;
                User.Data = Data;
                await Bluetooth.Enroll(Data, 1);
            }
        }

        private async void StartEnrollV2()
        {
            ResponseData response = await Bluetooth.GetFreeIDsV2(User);

            if (response == null || response.Timeout || response.Data == null)
            {
                await DisplayAlert(AppResources.Error, AppResources.NoFreeTemplates, "OK");
                return;
            }
            else
            {
                Data = response.Data;
                await Bluetooth.Enroll(Data, 1);
            }
        }

        private async void StartEnrollV3()
        {
            ResponseData response = await Bluetooth.GetFreeIDsV3();

            if (response == null || response.Timeout || response.Data == null)
            {
                await DisplayAlert(AppResources.Error, AppResources.NoFreeTemplates, "OK");
                return;
            }
            else
            {
                Data = response.Data;
                User.Data = Data;
                await Bluetooth.Enroll(Data, 1);
            }
        }

        /// <summary>
        /// Slides the image down to y 120 over 1800 ms, waits 800 ms, hides it and jumps back to y
        /// 60 in zero time for the next round. Callers don't await it, so the next Enroll goes out
        /// while it runs.
        /// </summary>
        private async void Animation()
        {
            FingerImage.IsVisible = true;
            await FingerImage.TranslateTo(0, 120, 1800, Easing.Linear);
            await Task.Delay(800);
            FingerImage.IsVisible = false;
            await FingerImage.TranslateTo(0, 60, 0, Easing.Linear);
        }

        /// <summary>
        /// Calls OnBackButtonPressed directly to remove the handler and show the abort alert, then
        /// pops the page itself.
        /// </summary>
        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            cancel = true;
            OnBackButtonPressed();
            await Navigation.PopAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            // Removing the handler again in OnParentSet does no harm, because removing a delegate
            // that is not subscribed does nothing. The alert is not awaited.
            Bluetooth.OnResponse -= Bluetooth_OnRespose;
            DisplayAlert(AppResources.Abort1, AppResources.Abort2, "OK");
            return base.OnBackButtonPressed();
        }

        // The page loses its parent when it is popped in any way, and the handler goes with it.
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
            {
                Bluetooth.OnResponse -= Bluetooth_OnRespose;
            }
        }

        private void Bluetooth_OnRespose(object sender, ResponseData response)
        {
            if (response == null)
            {
                return;
            }

            if (response.Command != 0x20)
            {
                return;
            }

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                //"if not BioKey7020"
                if (!Bluetooth.isBioKey7020 && response.Result != 0x80 && response.Data == null)
                {
                    Animation();
                    await Bluetooth.Enroll(Data, 1);
                    return;
                }

                // Byte 9 is read and bytes 8 and 9 are written below, so both arrays need at least
                // 10 bytes.
                if (response.Data == null || Data == null || response.Data.Length < 10 || Data.Length < 10)
                {
                    return;
                }

                if (Bluetooth.isBioKey7020)
                {
                    if (!cancel)
                    {
                        //gescannt
                        if (response.Data[9] == 0x63)
                        {
                            if (Enrolling)
                            {
                                this.ProgBar.Progress = 1;
                                Enrolling = false;
                                // Removed before the writes so that further replies cannot start
                                // another round.
                                Bluetooth.OnResponse -= new EventHandler<ResponseData>(Bluetooth_OnRespose);
                                await Bluetooth.WriteUsername(User, User.Name);
                                if (newUser)
                                {
                                    await Bluetooth.WriteUserRelay(User, !setRelay1, !setRelay2);
                                }
                                await PopAsync(2);
                            }
                            else
                            {
                                Animation();
                                Enrolling = true;
                                n = 0;
                                this.ProgBar.Progress = ((double)0.1);
                                await Bluetooth.Enroll(Data, 1);
                            }
                        }

                        //scannen
                        if (response.Data[9] == 0x62)
                        {
                            Animation();
                            //Counter fuer Fortsschrittsbalken
                            n = n + 1;
                            this.ProgBar.Progress = ((double)n / 7);
                            await Bluetooth.Enroll(Data, 1);
                        }
                    }
                }
                else
                {
                    Data[8] = 0;
                    Data[9] = 0;

                    // Trace: the first reply gives n = 1, progress 1/8, counter 2. Each reply with
                    // Result 0x80 adds one to both, so after six of them the counter is 8 and
                    // progress is 7/8. The next reply finishes whatever its Result. Other results
                    // are ignored while the counter is below 8.
                    if (this.counterBioKey2040 == 1)
                    {
                        Animation();
                        Enrolling = true;
                        n = 1;
                        this.ProgBar.Progress = ((double)n / 8);
                        await Bluetooth.Enroll(Data, 1);
                        this.counterBioKey2040 = this.counterBioKey2040 + 1;
                    }
                    else if (this.counterBioKey2040 < 8)
                    {
                        if (response.Result == 0x80)
                        {
                            Animation();
                            n = n + 1;
                            this.ProgBar.Progress = ((double)n / 8);
                            await Bluetooth.Enroll(Data, 1);
                            this.counterBioKey2040 = this.counterBioKey2040 + 1;
                        }
                    }
                    else
                    {
                        this.counterBioKey2040 = 1;
                        this.ProgBar.Progress = 1;
                        Enrolling = false;
                        Bluetooth.OnResponse -= new EventHandler<ResponseData>(Bluetooth_OnRespose);
                        await Bluetooth.WriteUsername(User, User.Name);
                        if (newUser)
                        {
                            // The relay flags are sent inverted, as in the BioKey7020 branch.
                            await Bluetooth.WriteUserRelay(User, !setRelay1, !setRelay2);
                        }
                        await PopAsync(2);
                    }
                }
            });
        }

        /// <summary>
        /// Removes BackCount - 1 pages beneath this one and then pops this one. With 2 it removes
        /// the page directly below, so navigation lands two levels back. Errors from RemovePage are
        /// swallowed, so the final pop still runs.
        /// </summary>
        private async Task PopAsync(int BackCount)
        {
            try
            {
                for (int n = 1; n < BackCount; n++)
                {
                    // Count - 2 is always the page directly under the top page, which is this one.
                    Navigation.RemovePage(this.Navigation.NavigationStack[Navigation.NavigationStack.Count - 2]);
                }
            }
            catch (Exception) { }
            await Navigation.PopAsync();
        }

        #endregion Method
    }
}
