/*
 * Edits one user stored on the device. The constructor takes the name from the given user and
 * starts GetUserData, which reads the relays, code, blocking and phone unlock over Bluetooth and
 * keeps a copy of each value it reads in the _s fields. SaveUser then writes back only the
 * settings that differ from those copies, one awaited request at a time. EnrollPhone and
 * DeleteUser pass their request for this user straight to the connection.
 */
using BioIntercom.Models;
using BioIntercom.Services;
using Plugin.BluetoothLE;
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BioIntercom.ViewModels
{
    public class UserDetailsViewModel : BaseViewModel
    {
        User user;
        string _name, _password;
        bool relay1, relay2, blocked, unlockByPhone;
        string unlockByPhoneString;

        readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;

        bool isLoading = true;
        bool isVisible;

        public User User {
            get => user;
            set
            {
                user = value;
                OnPropertyChanged("User");
            }
        }

        public string Name {
            get => _name; set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public string Code {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged("Code");
            }
        }

        public bool Relay1 {
            get => relay1;
            set
            {
                relay1 = value;
                OnPropertyChanged("Relay1");
            }
        }

        public bool Relay2 {
            get => relay2;
            set
            {
                relay2 = value;
                OnPropertyChanged("Relay2");
            }
        }

        public bool Blocked {
            get => blocked;
            set
            {
                blocked = value;
                OnPropertyChanged("Blocked");
            }
        }

        public bool UnlockByPhone {
            get => unlockByPhone;
            set
            {
                unlockByPhone = value;
                OnPropertyChanged("UnlockByPhone");
            }
        }

        public string UnlockByPhoneString {
            get => unlockByPhoneString; set
            {
                unlockByPhoneString = value;
                OnPropertyChanged("UnlockByPhoneString");
            }
        }

        public bool IsLoading {
            get => isLoading;
            set {
                isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        public bool IsVisible {
            get => isVisible;
            set
            {
                isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        /// <summary>
        /// The _s fields keep the values as last read, and SaveUser compares against them to find
        /// edits. The relays start as shown, so a failed read writes nothing.
        /// </summary>
        readonly string name_s;
        bool relay1_s = true, relay2_s = true, block_s;
        string code_s;

        public UserDetailsViewModel(User selected_usr)
        {
            // Both relays show as on until the device reply arrives.
            Relay1 = true;
            Relay2 = true;

            User = selected_usr;
            Name = selected_usr.NameString;

            name_s = selected_usr.NameString;

            GetUserData();
        }

        /// <summary>
        /// When onlyReadUserUnlockByPhone is set, only the phone unlock state is read again, and
        /// the other values stay as they are.
        /// </summary>
        public async void GetUserData(bool onlyReadUserUnlockByPhone = false)
        {

            if (!onlyReadUserUnlockByPhone)
            {
                ResponseData relays = await Bluetooth.ReadUserRelay(User);
                // A reply with command 200 and data is valid. Bit 0 of the first byte is relay 1
                // and bit 1 is relay 2, so 0x02 gives Relay1 off and Relay2 on.
                if (relays.Data != null && relays.Command == 200)
                {
                    bool first = (relays.Data[0] & 0x01) != 0;
                    bool second = (relays.Data[0] & 0x02) != 0;
                    Relay1 = first;
                    Relay2 = second;

                    relay1_s = first;
                    relay2_s = second;
                }

                ResponseData code = await Bluetooth.ReadUserCode(User);
                if (code.Data != null && code.Command == 200)
                {
                    // The last byte of the reply is dropped before the code is decoded as ASCII,
                    // so the reply needs at least one byte.
                    byte[] data = new byte[code.Data.Length - 1];
                    Array.Copy(code.Data, data, data.Length);
                    Code = Encoding.ASCII.GetString(data);
                    code_s = Code;
                }

                ResponseData block = await Bluetooth.ReadUserBlocking(User);
                if (block.Data != null && block.Command == 200)
                {
                    Blocked = (block.Data[0] & 0x01) != 0;
                    block_s = Blocked;
                }
            }

            ResponseData cmp = await Bluetooth.ReadUserUnlockByPhone(User);
            // A reply with command 200 but no data means phone unlock is off, and any other
            // command leaves UnlockByPhone and its text unchanged. When there is data, the text is
            // every byte but the last.
            if (cmp.Command == 200)
            {
                if (cmp.Data != null)
                {
                    UnlockByPhone = true;
                    byte[] datacmp = new byte[cmp.Data.Length - 1];
                    Array.Copy(cmp.Data, datacmp, datacmp.Length);
                    UnlockByPhoneString = Encoding.ASCII.GetString(datacmp);
                }
                else
                {
                    UnlockByPhone = false;
                }
            }

            IsLoading = false;
            IsVisible = true;
        }

        public async void SaveUser()
        {
            // Both relays are written together whenever either one differs from the value last
            // read.
            if (relay1_s != relay1 || relay2 != relay2_s)
            {
                await Bluetooth.WriteUserRelay(User, !Relay1, !Relay2);
            }
            if (blocked != block_s)
            {
                await Bluetooth.WriteUserBlocking(User, Blocked);
            }
            if (Name != name_s)
            {
                // An emptied name is replaced by the placeholder text before it is written as
                // UTF-8.
                if (string.IsNullOrEmpty(Name))
                {
                    Name = Resources.AppResources.UserNamePlaceholder;
                }
                await Bluetooth.WriteUsername(User, Encoding.UTF8.GetBytes(Name));
            }

            if (Code != code_s)
            {
                // A changed code is written only when it is empty or at least 4 characters long,
                // so "123" is kept off the device while "1234" or "" is sent.
                if (Code.Length >= 4 || string.IsNullOrEmpty(Code))
                {
                    await Bluetooth.WriteUserCode(User, Code);
                }
            }

        }

        public async Task<ResponseData> EnrollPhone(string name)
        {
            return await Bluetooth.EnrollPhone(User, name);
        }

        public async Task DeleteUser()
        {
            await Bluetooth.DeleteUser(User);
        }
    }
}
