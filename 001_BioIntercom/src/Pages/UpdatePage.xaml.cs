/*
 * Sends an embedded update file to a device over the app's shared Bluetooth connection as soon as
 * the page is built, and shows progress as a percentage. StartUpdate resets the labels and loads
 * the resource bytes, then Update splits them into 100-byte packets and sends a five-byte header
 * holding the packet count and file size. Only if the header's reply has Result 0x80 does it
 * stream every packet and then a CRC32 of the whole file. A 0x80 reply to the CRC disconnects,
 * returns to the root page and shows a success alert. Any other reply turns on FrameEnabled so a
 * tap restarts the transfer, and a timeout disconnects and returns to the root page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Timers;
using BioIntercom.Models;
using BioIntercom.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BioIntercom.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatePage : ContentPage
    {
        public bool FrameEnabled { get; set; }

        /// <summary>
        /// A field initialiser runs before the constructor, so Application.Current must already be
        /// the App instance when this page is created.
        /// </summary>
        readonly Services.BluetoothConn Bluetooth = (Xamarin.Forms.Application.Current as App).Bluetooth;

        public UpdatePage()
        {
            InitializeComponent();
            On<iOS>().SetUseSafeArea(true);

            // The transfer starts during construction; it must follow InitializeComponent because
            // StartUpdate writes to UBar and Description.
            StartUpdate();
        }

        async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        void OnFrameTapped(object sender, EventArgs e)
        {
            // FrameEnabled is false while a transfer runs and becomes true only after a rejected
            // CRC, so taps cannot start overlapping transfers.
            if (FrameEnabled)
            {
                StartUpdate();
            }
        }

        /// <summary>
        /// Each chunk is a fresh copy; for 250 bytes and size 100 the result is 100, 100 and 50
        /// bytes, and empty data gives an empty list.
        /// </summary>
        public static List<byte[]> SplitDataIntoPackets(byte[] data, int packetSize)
        {
            var packets = new List<byte[]>();
            int totalLength = data.Length;
            int offset = 0;

            while (offset < totalLength)
            {
                int remaining = totalLength - offset;
                int sizeToCopy = Math.Min(packetSize, remaining);
                byte[] packet = new byte[sizeToCopy];
                Array.Copy(data, offset, packet, 0, sizeToCopy);
                packets.Add(packet);
                offset += sizeToCopy;
            }

            return packets;
        }

        /// <summary>
        /// The name is appended to the fixed resource prefix; when no such resource exists, every
        /// resource name is printed and null is returned.
        /// </summary>
        public byte[] ReadEmbeddedFileBytes(string filename)
        {
            var assembly = GetType().GetTypeInfo().Assembly;
            string resourcePath = "BioIntercom.Resources." + filename;
            var all = assembly.GetManifestResourceNames();
            using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                {   
                    foreach (var al in all) {
                        System.Console.WriteLine(al);
                    }
                    return null;
                }
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }

        void StartUpdate()
        {
            UBar.Text = "0%";
            FrameEnabled = false;
            UBar.TextColor = Color.FromHex("#404447");
            Description.Text = AppResources.UpdateDescription1;
            
            byte[] file = ReadEmbeddedFileBytes("Zenlania7020_v12.9-20240828.upd");
            Update(file);
        }

        async void Update(byte[] fileContent)
        {
            var myApp = Xamarin.Forms.Application.Current as App;
            int fileSize = fileContent.Length;
            List<byte[]> ToTransferBytes = SplitDataIntoPackets(fileContent, 100);
            int numPackets = ToTransferBytes.Count;

            // Little-endian fields: 250 bytes give numPackets 3, sent as 0x03 0x00, and size bytes
            // 0xFA 0x00 0x00; only 16 bits of count and 24 bits of size fit.
            byte[] dataSetToZenlaNia = {
                (byte)(numPackets & 0xFF),  // Packet count LSB
                (byte)((numPackets >> 8) & 0xFF),   // Packet count MSB
                (byte)(fileSize & 0xFF),          // Filesize1
                (byte)((fileSize >> 8) & 0xFF),   // Filesize2
                (byte)((fileSize >> 16) & 0xFF),  // Filesize3
            };

            var response = await Bluetooth.Update(dataSetToZenlaNia, 10000);
            if (response.Result == 0x80)
            {
                // Each packet is awaited before the next, so packets go out in order; with 3
                // packets the label reads 33%, 66%, 100%.
                for (var i = 0; i< numPackets; i++)
                {
                    await Bluetooth.Update(ToTransferBytes[i], 250);
                    int percentage = (int)Math.Floor(((double)(i + 1) / numPackets) * 100);
                    UBar.Text = percentage.ToString() + "%";
                }

                // A short pause separates the last data packet from the CRC message.
                await System.Threading.Tasks.Task.Delay(500);
                var finalResponse = await Bluetooth.Update(Services.BluetoothConn.CalculateCRC32(fileContent), 20000);
                if (!finalResponse.Timeout)
                {
                    if (finalResponse.Result == 0x80)
                    {
                        UBar.TextColor = Color.FromHex("#22941F");
                        myApp.bytedata = null;
                        Bluetooth.DisconnectAll();
                        
                        await Navigation.PopToRootAsync();
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(AppResources.UpdateSuccess1, AppResources.UpdateSuccess2, "OK");
                    }
                    else
                    {
                        UBar.TextColor = Color.FromHex("#BC2424");
                        // Re-enables the tap handler so the user can retry the whole transfer from
                        // the header onward.
                        FrameEnabled = true;
                        Description.Text = AppResources.UpdateDescription2;
                        UBar.Text = AppResources.UpdateTryAgain;
                    }
                } else {
                    // When the CRC reply times out, the page disconnects and leaves without
                    // showing any message.
                    Bluetooth.DisconnectAll();
                    await Navigation.PopToRootAsync();
                }
            }
        }
    }
}
