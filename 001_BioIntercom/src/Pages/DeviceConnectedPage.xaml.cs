/*
 * Shows the actions available once a Bluetooth device is connected: unlock by phone, unlock by
 * numeric code, and opening the fingerprint configuration page. Every action uses the shared
 * Bluetooth connection held by the App instance. Unlock by phone is a challenge-response: the
 * device sends a 16-byte challenge, and the page encrypts it with AES and sends the result back.
 * The key is taken from a secret stored in application properties under the device UUID.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using Acr.Collections;
using BioIntercom.Models;
using BioIntercom.Resources;
using BioIntercom.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceConnectedPage : ContentPage
    {
        /// <summary>
        /// This is read from the running App when the page is built, so App.Bluetooth must already
        /// hold a device; the constructor reads its name.
        /// </summary>
        private readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;
        
        public DeviceConnectedPage()
        {
            InitializeComponent();
            DeviceConnected.Text = AppResources.ChooseActionLabel + Bluetooth.Device.Name;
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        private async void Key_Tapped(object sender, EventArgs e)
        {
            string deviceUuid = Bluetooth.Device.Uuid.ToString();

            // A stored entry under the device UUID marks the device as paired with this phone;
            // without one, the user only gets an alert.
            if (Application.Current.Properties.ContainsKey(deviceUuid))
            {
                ResponseData challengeRes = await Bluetooth.UnlockByPhoneRequest();

                // Any other reply ends the tap without a response or message, whether it is null,
                // a different command, or a challenge that is not exactly 16 bytes.
                if (challengeRes != null && challengeRes.Command == 193 && challengeRes.Data.Length == 16)
                {
                    byte[] challenge = new byte[16];
                    Array.Copy(challengeRes.Data, 0, challenge, 0, 16);

                    byte[] sharedSecret = (byte[])Application.Current.Properties[deviceUuid];
                    byte[] secret = new byte[16];
                    // The AES key is bytes 4 through 19 of the stored secret, so the stored array
                    // must hold at least 20 bytes or Array.Copy throws.
                    Array.Copy(sharedSecret, 4, secret, 0, 16);

                    byte[] aesEncryptedChallenge = AesEncrypt(challenge, secret);

                    Bluetooth.PrintByteArray(challenge, "challenge");
                    Bluetooth.PrintByteArray(aesEncryptedChallenge, "aesEncryptedChallenge");

                    await Bluetooth.UnlockByPhoneResponse(aesEncryptedChallenge);
                }
            } else
            {
                await DisplayAlert(AppResources.UnlockByPhoneInfo1, AppResources.UnlockByPhoneInfo2, "OK");
            }
        }

        private static byte[] AesEncrypt(byte[] data, byte[] key)
        {
            if (key == null || key.Length <= 0) throw new ArgumentNullException("key");

            byte[] encrypted;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.KeySize = 128;
                aes.BlockSize = 128;
                aes.Key = key;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var ms = new MemoryStream())
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    encrypted = ms.ToArray();
                }
            }
            return encrypted;
        }

        private async void KeyCode_Tapped(object sender, EventArgs e)
        {
            // Input is limited to six characters on a numeric keyboard, and only a non-empty entry
            // is sent to the device.
            var result = await DisplayPromptAsync(AppResources.CodeEntry1, AppResources.CodeEntry2, "OK", "Cancel", null, 6, Keyboard.Numeric);

            if (!result.IsEmpty())
                await (Application.Current as App).Bluetooth.UseCode(result);
        }

        private async void Configs_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MasterFingerPage());
        }
    }
}
