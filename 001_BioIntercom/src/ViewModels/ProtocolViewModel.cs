/*
 * Loads the device's access log into Entries over Bluetooth, one page at a time. The constructor
 * and Refresh fetch the first 20 entries from offset 0. LoadMore then asks for 32 at a time from
 * the offset in loaded, until a short first page or a repeated last entry sets loaded_all. Before
 * an entry of type 0 or 1 is added, its user's name is read from the device. Loading blocks
 * Refresh and LoadMore while a read runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using BioIntercom.Models;
using BioIntercom.Services;
using Plugin.BluetoothLE;
using Xamarin.Forms;

namespace BioIntercom.ViewModels
{
    /// <summary>
    /// Shows the access log and pages through it from the device. Only entries of type 0 or 1 are
    /// kept; every entry read is counted.
    /// </summary>
    public class ProtocolViewModel : BaseViewModel
    {
        public ObservableCollection<Log> Entries { get; set; }
        /// <summary>
        /// Counts every entry read and is used as the read offset on the device, which counts
        /// skipped entry types too.
        /// </summary>
        short loaded;

        bool loading;
        public bool Loading {
            get => loading;
            set {
                loading = value;
                OnPropertyChanged("Loading");
            }
        }

        public ICommand Refresh { get; set; }

        public ICommand LoadMore { get; set; }

        public BluetoothConn Bluetooth = (Application.Current as App).Bluetooth;

        public ProtocolViewModel()
        {
            Entries = new ObservableCollection<Log>();

            // Loading shows as the RefreshView's IsRefreshing, which runs Refresh whenever it turns
            // on: a Refresh while the page loads is its own and changes nothing.
            Refresh = new Command(() => {
                if (Loading)
                {
                    return;
                }
                Entries.Clear();
                loaded = 0;
                loaded_all = false;
                RequestLogs();
            });

            LoadMore = new Command(RequestMoreLogs);

            RequestLogs();
        }

        /// <summary>
        /// Two logs count as the same entry when their type, timestamp and user bytes all match;
        /// both logs need a non-null User with Data.
        /// </summary>
        bool EqualLogs(Log one, Log two)
        {
            if (one.Type == two.Type && one.DateTime == two.DateTime&&ArraysEqual(one.User.Data,two.User.Data))
            {
                return true;
            }
            return false;
        }

        bool loaded_all = false;

        /// <summary>
        /// Asks for the next 32 entries starting at offset loaded. A reply with no log list ends
        /// the read and keeps the entries already shown.
        /// </summary>
        public async void RequestMoreLogs()
        {
            if (Loading || loaded_all)
            {
                return;
            }
            Loading = true;
            ResponseData response = await Bluetooth.GetLog(loaded, 32);
            if (response.Logs == null)
            {
                Loading = false;
                return;
            }
            // When the last entry of this page equals the last entry already shown, the device is
            // taken to have no more entries, and the whole page is dropped without adding any of
            // it.
            if (response.Logs.Count > 0 && Entries.Count > 0)
            {
                Log last = Entries[Entries.Count - 1];
                Log last2 = response.Logs[response.Logs.Count - 1];
                if (EqualLogs(last, last2))
                {
                    loaded_all = true;
                    Loading = false;
                    return;
                }
            }
            foreach (Log log in response.Logs)
            {
                if (log.Type == 0 || log.Type == 1)
                {
                    if (log.User != null)
                    {
                        ResponseData res = await Bluetooth.ReadUsername(log.User);
                        if (res != null && res.Data != null)
                        {
                            log.User.Name = res.Data;
                        }
                    }
                }
                if (log.Type == 0 || log.Type == 1)
                {
                    Entries.Add(log);
                }
                loaded += 1;
            }

            Loading = false;
        }

        public async void RequestLogs()
        {
            Loading = true;
            // Reads from offset 0 with a count of 20. loaded is not reset here; it starts at 0 in
            // the constructor, and Refresh resets it before calling.
            ResponseData resp = await Bluetooth.GetLog(0, 20);
            if (resp.Logs == null)
            {
                Loading = false;
                return;
            }
            // Old rows are cleared only after a log list has arrived, so a failed read on its own
            // leaves them in place.
            Entries.Clear();

            // Names are read in order, with one awaited request per entry. For example, 20 entries
            // of which 4 have type 2 add 16 rows but move loaded to 20, so the next LoadMore asks
            // from offset 20.
            foreach (Log log in resp.Logs)
            {
                if (log.Type == 0 || log.Type == 1)
                {
                    if (log.User != null)
                    {
                        ResponseData response = await Bluetooth.ReadUsername(log.User);
                        if (response != null && response.Data != null)
                        {
                            log.User.Name = response.Data;
                        }
                    }
                }
                if (log.Type == 0 || log.Type == 1)
                {
                    Entries.Add(log);
                }
                loaded += 1;
            }
            // A first page with fewer than 10 entries marks the log as fully read, so LoadMore
            // does nothing until Refresh.
            if (resp.Logs.Count < 10)
            {
                loaded_all = true;
            }

            Loading = false;
        }

        /// <summary>
        /// Compares the lengths first, then each byte in order; both arrays must be non-null.
        /// </summary>
        public bool ArraysEqual(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
            {
                return false;
            }

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                    return false;
            }
            return true;
        }

    }
}
