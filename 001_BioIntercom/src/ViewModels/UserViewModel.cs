/*
 * Loads the user list over the Bluetooth connection held by the running App and exposes it for
 * binding. RequestUsers, which the Refresh command also runs, does the following in order. It sets
 * Loading, clears the list and counter, and fetches users with one retry. It drops entries whose
 * bytes 4 to 7 are all 0xFF and keeps one user per distinct first eight data bytes. It then reads
 * each kept user's name and appends that user to UserData before clearing Loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using BioIntercom.Models;
using BioIntercom.Services;
using Xamarin.Forms;
using Command = Xamarin.Forms.Command;

namespace BioIntercom.ViewModels
{
    public class UserViewModel : BaseViewModel
    {
        ResponseData responseData;

        /// <summary>
        /// Read from Application.Current when the view model is constructed, so the App must
        /// already exist by then.
        /// </summary>
        private readonly BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;

        private int userCounter;

        public int UserCounter
        {
            get { return userCounter; }
            set
            {
                userCounter = value;
                OnPropertyChanged("UserCounter");
            }
        }

        private bool loading;

        public bool Loading
        {
            get { return loading; }
            set
            {
                loading = value;
                OnPropertyChanged("Loading");
            }
        }

        public ICommand Refresh { get; set; }

        public ObservableCollection<User> UserData { get; set; } = new ObservableCollection<User>();

        public UserViewModel()
        {
            Refresh = new Command(RequestUsers);
        }

        /// <summary>
        /// Being async void, this returns to its caller at the first await. Loading is the only
        /// sign to the view that the work has ended.
        /// </summary>
        public async void RequestUsers()
        {
            Loading = true;
            UserData.Clear();
            UserCounter = 0;

            responseData = await Bluetooth.GetUsers();

            // A response is accepted only when Command is 0x45, Result is 0x80 and Users is not
            // null. Otherwise the fetch is tried once more after 2.5 s. A second failure leaves
            // UserData empty and UserCounter at 0.
            if (responseData == null || responseData.Command != 0x45 || responseData.Result != 0x80 || responseData.Users == null)
            {
                //if the value is wrong wait 2.5 seconds and try again!
                await Task.Delay(2500);

                //try again
                responseData = await Bluetooth.GetUsers();
                if (responseData == null || responseData.Command != 0x45 || responseData.Result != 0x80 || responseData.Users == null)
                {
                    //if it still doesnt work just cancel
                    Loading = false;
                    return;
                }
            }
            ObservableCollection<User> responseUserData = new ObservableCollection<User>();

            foreach (User user in responseData.Users)
            {
                // Stays true only when every byte from index 4 to 7 equals 0xFF. For example, FF
                // FF FF 00 sets it false, so that user is kept.
                bool isNotNull = true;
                for (int i = 4; i <= 7; i++)
                {
                    if (user.Data[i] != 0xFF)
                    {
                        isNotNull = false;
                    }
                }

                if (!isNotNull)
                {
                    Bluetooth.PrintByteArray(user.Data, "user.Data");
                    // When the connection's CRC text equals this value, each kept user adds a 200
                    // ms pause.
                    if (Bluetooth.CRC == "0x764c05cf")
                    {
                        await Task.Delay(200);
                    }
                    responseUserData.Add(user);
                }
                else
                {
                    // Users whose bytes 4 to 7 are all 0xFF are only logged here and never reach
                    // UserData.
                    Bluetooth.PrintByteArray(user.Data, "masterfinger.Data");
                }
            }

            ObservableCollection<User> newResponseUserData = new ObservableCollection<User>();

            // Groups users by their first eight data bytes using the comparer below and keeps the
            // first user of each group. Two entries with identical first eight bytes therefore
            // count once, and order follows first appearance.
            foreach (var userGroup in responseUserData.GroupBy(@in => @in.Data?.Take(8).ToArray(), new ByteArrayEqualityComparer()))
            {
                var userDouble = userGroup.First();
                UserCounter += 1;
                newResponseUserData.Add(userDouble);
            }
            foreach (User user in newResponseUserData)
            {
                // Names are read one user at a time, in sequence. If no data comes back, the user
                // keeps its current Name and is still added.
                ResponseData dataResponse = await Bluetooth.ReadUsername(user);
                if (dataResponse != null && dataResponse.Data != null)
                {
                    user.Name = dataResponse.Data;
                }

                // Each Add raises a collection change, so bound views update user by user.
                UserData.Add(user);
            }

            foreach (User user in UserData)
            {
                Bluetooth.PrintByteArray(user.Data, "user.Data");
            }

            Loading = false;
        }

        /// <summary>
        /// Compares keys by content rather than by reference, so GroupBy matches separate arrays
        /// that hold the same bytes. The hash reads bytes 0 to 7, so every key must have at least
        /// eight elements.
        /// </summary>
        private class ByteArrayEqualityComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y)
            {
                return x.SequenceEqual(y);
            }

            public int GetHashCode(byte[] obj)
            {
                unchecked
                {
                    // For first bytes 1 and 2, the hash is 528 after one step and 16370 after two.
                    // Later steps can overflow and wrap, which unchecked allows.
                    int hash = 17;
                    for (int i = 0; i < 8; i++)
                    {
                        hash = hash * 31 + obj[i];
                    }
                    return hash;
                }
            }
        }
    }
}
