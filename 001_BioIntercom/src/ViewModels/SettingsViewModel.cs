/*
 * Backs the settings page. It lists the device GUIDs remembered in the "Devices" property, lets
 * the user forget one, and reads device details over Bluetooth once, when the view model is
 * created. GetData runs four requests in turn: security level, reset code, software info and a
 * life check. Each request fills its properties only when the reply carries the expected command
 * code. The security level and reset code fall back to values cached in
 * Application.Current.Properties when a read fails, and IsLoading and IsVisible change only after
 * all four requests have finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using BioIntercom.Models;
using BioIntercom.Services;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Xamarin.Forms;

namespace BioIntercom.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        public ObservableCollection<Guid> KnownDevices { get; } = new ObservableCollection<Guid>();

        /// <summary>
        /// App seeds "Devices" as a JSON dictionary from name to GUID, so this cast and parse find
        /// a string.
        /// </summary>
        readonly Dictionary<string, Guid> _guids = JsonConvert.DeserializeObject<Dictionary<string, Guid>>((string)Application.Current.Properties["Devices"]);

        readonly IMessageService _messageService;

        public ICommand DeleteCommand { get; set; }

        readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;

        public IDevice Device { get; set; }

        double valueSecurityLevel;
        /// <summary>
        /// Shown until a reset code is read from the device or found in the stored properties.
        /// </summary>
        string valueResetCode = "------";
        string revision;
        string protocol;

        string databaseCapacity;
        string numberFreeSlots;
        string numberTemplatesStored;
        string numbertemplatesTaggedAsDeleted;

        public double ValueSecurityLevel {
            get => valueSecurityLevel;
            set
            {
                valueSecurityLevel = value;
                OnPropertyChanged("ValueSecurityLevel");
            }
        }

        public string ValueResetCode {
            get => valueResetCode;
            set
            {
                valueResetCode = value;
                OnPropertyChanged("ValueResetCode");
            }
        }

        public string Revision {
            get => revision;
            set
            {
                revision = value;
                OnPropertyChanged("Revision");
            }
        }

        public string Protocol {
            get => protocol;
            set
            {
                protocol = value;
                OnPropertyChanged("Protocol");
            }
        }
        bool isLoading = true;

        public bool IsLoading {
            get => isLoading;
            set {
                isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        bool isVisible;

        public bool IsVisible {
            get => isVisible;
            set
            {
                isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        string crc;
        public string CRC {
            get => crc;
            set
            {
                crc = value;
                OnPropertyChanged("CRC");
            }
        }

        string info;
        public string Info {
            get => info;
            set
            {
                info = value;
                OnPropertyChanged("Info");
            }
        }

        public string DatabaseCapacity {
            get => databaseCapacity;
            set {
                databaseCapacity = value;
                OnPropertyChanged("DatabaseCapacity");
            }
        }

        public string NumberFreeSlots {
            get => numberFreeSlots;
            set {
                numberFreeSlots = value;
                OnPropertyChanged("NumberFreeSlots");
            }
        }

        public string NumberTemplatesStored {
            get => numberTemplatesStored;
            set {
                numberTemplatesStored = value;
                OnPropertyChanged("NumberTemplatesStored");
            }
        }

        public string NumbertemplatesTaggedAsDeleted {
            get => numbertemplatesTaggedAsDeleted;
            set {
                numbertemplatesTaggedAsDeleted = value;
                OnPropertyChanged("NumbertemplatesTaggedAsDeleted");
            }
        }

        bool update;
        public Boolean Update {
            get => update;
            set
            {
                update = value;
                OnPropertyChanged("Update");
            }
        }

        public SettingsViewModel()
        {
            foreach (Guid guid in _guids.Values)
            {
                KnownDevices.Add(guid);
            }

            DeleteCommand = new Command(Delete);

            // Device is taken from the shared connection at construction and is null when there is
            // none.
            Device = (Application.Current as App).Bluetooth?.Device;

            _messageService = DependencyService.Get<IMessageService>();

            GetData();
        }

        public async void GetData()
        {
            ResponseData sec = await Bluetooth.GetSecurity();
            // Command 203 marks a valid security reply, and its first byte becomes the level. The
            // value is cached only when no cached value exists, so a later read never replaces the
            // first one stored.
            if (sec != null && sec.Command == 203)
            {
                ValueSecurityLevel = sec.Data[0];
                if (!Application.Current.Properties.ContainsKey("Security"))
                {
                    Application.Current.Properties["Security"] = ValueSecurityLevel;
                }
            }
            else if (Application.Current.Properties.ContainsKey("Security"))
            {
                ValueSecurityLevel = Convert.ToDouble(Application.Current.Properties["Security"]);
            }

            ResponseData reset = await Bluetooth.ReadResetCode();
            // Command 202 carries the reset code as ASCII bytes, which are cached the same way as
            // the security level.
            if (reset != null && reset.Command == 202)
            {
                ValueResetCode = System.Text.Encoding.ASCII.GetString(reset.Data);
                if (!Application.Current.Properties.ContainsKey("Resetcode"))
                {
                    Application.Current.Properties["Resetcode"] = ValueResetCode;
                }
            }
            else if (Application.Current.Properties.ContainsKey("Resetcode"))
            {
                ValueResetCode = (string)Application.Current.Properties["Resetcode"];
            }

            ResponseData info = await Bluetooth.SoftwareInfo();
            if (info != null && info.Command == 92)
            {
                // Command 92 carries a 4-byte CRC followed by text. The CRC bytes are reversed
                // before hex formatting, so bytes 78 56 34 12 show as "0x12345678".
                byte[] crcbytes = new byte[4];
                Array.Copy(info.Data, 0, crcbytes, 0, 4);
                Array.Reverse(crcbytes);
                CRC = "0x" + BitConverter.ToString(crcbytes).Replace("-", "").ToLower();

                // The text after the 4 CRC bytes is decoded.
                Info = System.Text.Encoding.UTF8.GetString(info.Data, 4, info.Data.Length - 4);
            }

            ResponseData life = await Bluetooth.LifeCheck();
            if (life != null && life.Command == 80)
            {
                // Each of the byte's two hex digits becomes one part of the version. For example,
                // 0x12 is shown as "1.2" and 0x05 as "0.5".
                Protocol = string.Join<int>(".", life.Data[0].ToString("X2").Select(c => Convert.ToInt32(c.ToString(), 16)));
                Revision = string.Join<int>(".", life.Data[1].ToString("X2").Select(c => Convert.ToInt32(c.ToString(), 16)));

                // Bytes 2–9 hold four counts, each stored low byte first: bytes 0x10 and 0x02 give
                // 16 + 256 × 2 = 528.
                DatabaseCapacity = (Convert.ToInt32(life.Data[2]) + 256 * Convert.ToInt32(life.Data[3])).ToString();
                NumberFreeSlots = (Convert.ToInt32(life.Data[4]) + 256 * Convert.ToInt32(life.Data[5])).ToString();
                NumberTemplatesStored = (Convert.ToInt32(life.Data[6]) + 256 * Convert.ToInt32(life.Data[7])).ToString();
                NumbertemplatesTaggedAsDeleted = (Convert.ToInt32(life.Data[8]) + 256 * Convert.ToInt32(life.Data[9])).ToString();

                // Revision always has two numbers, because it comes from the two hex digits of one
                // byte, so the split yields both parts, each in the range 0–15.
                string[] revisionsplit = Revision.Split('.');
                int revisionh = int.Parse(revisionsplit[0]);
                int revisionl = int.Parse(revisionsplit[1]);

                // Update turns on when the device's high revision number is at least 11 and its
                // revision is below the one held by BluetoothConn. For example, byte 0xB2 gives
                // revision 11.2, which sets Update when compared with 11.5, while 0xA2 gives 10.2
                // and never sets it.
                Update = (revisionh >= 11 && ((revisionh < Bluetooth.embeddedRevisionNumberHigh) || (revisionh == Bluetooth.embeddedRevisionNumberHigh && revisionl < Bluetooth.embeddedRevisionNumberLow))) ? true : false;
            }

            IsLoading = false;
            IsVisible = true;
        }

        /// <summary>
        /// Asks the user to confirm, then removes the given GUID from both the list and the stored
        /// dictionary. obj must be a Guid present in _guids. The Keys and Values of a Dictionary
        /// enumerate in matching order, so the index of the value finds its name key; if a GUID
        /// appears more than once, the first match is removed.
        /// </summary>
        private async void Delete(object obj)
        {
            if (obj == null)
            {
                return;
            }
            bool answer = await _messageService.DisplayQuestion(Resources.AppResources.SettingsViewModelDeleteEntry1, Resources.AppResources.SettingsViewModelDeleteEntry2, Resources.AppResources.DisplayAlertYes, Resources.AppResources.DisplayAlertCancel);
            if (!answer)
            {
                return;
            }

            KnownDevices.Remove((Guid)obj);
            _guids.Remove(_guids.Keys.ToList()[_guids.Values.ToList().IndexOf((Guid)obj)]);

            // The key is removed before it is added again because Add throws on an existing key.
            // The change reaches storage when App.OnSleep saves the properties.
            Application.Current.Properties.Remove("Devices");
            Application.Current.Properties.Add("Devices", JsonConvert.SerializeObject(_guids));
        }
    }
}
