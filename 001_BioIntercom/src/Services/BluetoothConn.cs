/*
 * Connects the app to a Bluetooth LE reader and exchanges command frames with it. Scan gathers
 * advertisements for a fixed time, and ScanBeacon narrows them to readers saved under "Devices" in
 * the app properties. Connect and the StatusChanged handler lead to LinkUp, which finds the write
 * and notify characteristics and enables notifications; only then does the link count as
 * connected. Request writes one frame and waits until Characteristic_Notified sees a reply with
 * the same command byte. pendingReply and pendingCommand carry that handoff, and requestLock lets
 * only one write-and-wait run at a time. GetDeviceInfo fills the public model fields from two of
 * these requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BioIntercom.Models;
using BioIntercom.Resources;
using Newtonsoft.Json;
using Plugin.BluetoothLE;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BioIntercom.Services
{
    /// <summary>
    /// The link to one reader: finds readers, connects, and sends one request at a time. A request
    /// is cmd, payload length (2 bytes, low first) and payload; a reply is cmd, result, payload
    /// length and payload. Every call gives a ResponseData, with Timeout set when no reply came.
    /// </summary>
    public class BluetoothConn
    {
        /// <summary>
        /// The service and its two characteristics that LinkUp looks up. Requests are written to
        /// WriteUuid, and replies arrive as notifications on NotifyUuid.
        /// </summary>
        static readonly Guid ServiceUuid = new Guid("b1e0c0de-0000-4000-8000-00805f9b34fb");
        static readonly Guid WriteUuid = new Guid("b1e0c0de-0001-4000-8000-00805f9b34fb");
        static readonly Guid NotifyUuid = new Guid("b1e0c0de-0002-4000-8000-00805f9b34fb");
        /// <summary>
        /// Milliseconds that Request waits for a reply when the caller gives no timeout. Request
        /// also waits this long when there is no link at all.
        /// </summary>
        const int DefaultTimeout = 3000;

        /// <summary>
        /// Raised with true by LinkUp. Raised with false once when the current device drops while
        /// IsConnected is set.
        /// </summary>
        public event EventHandler<bool> OnConnected;
        /// <summary>
        /// Raised for every decoded notification, whether or not a Request is waiting for it.
        /// Enroll's answers arrive only this way.
        /// </summary>
        public event EventHandler<ResponseData> OnResponse;

        public IDevice Device { get; set; }
        public bool IsConnected { get; private set; }

        /// <summary>
        /// When true, the next disconnect of the current device returns the UI to the root page and
        /// shows an alert, then clears the flag. LogOut clears it first, so a deliberate logout
        /// skips the alert.
        /// </summary>
        public bool logOut;
        public bool isBioKey7020;
        /// <summary>
        /// Set by GetDeviceInfo when the high nibble of LifeCheck's second data byte is at least
        /// 11. For example, 0xB3 gives 11, so true.
        /// </summary>
        public bool supportsCoreFunctions;
        public string CRC;
        // Version of the firmware image embedded in the app (v12.9).
        public int embeddedRevisionNumberHigh = 12;
        public int embeddedRevisionNumberLow = 9;

        /// <summary>
        /// Both Request and Enroll hold this lock around their write, so a second request cannot
        /// replace pendingReply while a reply is still awaited.
        /// </summary>
        readonly SemaphoreSlim requestLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by Request before writing and read by Characteristic_Notified on the notification
        /// callback. It is null when nothing waits, so stray replies only reach OnResponse.
        /// </summary>
        TaskCompletionSource<ResponseData> pendingReply;
        byte pendingCommand;
        /// <summary>
        /// Null until LinkUp finishes, and reset to null on disconnect. Request and Enroll refuse
        /// to write while it is null.
        /// </summary>
        IGattCharacteristic writeCharacteristic;
        IGattCharacteristic notifyCharacteristic;
        /// <summary>
        /// The flag from the last Connect call. ConnectionChainFix reuses it, and LinkUp saves the
        /// device to the known list when it is true.
        /// </summary>
        bool remember;

        #region Permissions

        public async Task<bool> CheckPermissionsAsync()
        {
            // Asks for foreground location at most once per call. If the status is still not
            // granted afterwards, an alert is shown and the method returns false.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            if (status != PermissionStatus.Granted)
            {
                await Application.Current.MainPage.DisplayAlert(AppResources.PermissionDenied, AppResources.LocationPermissionDenied, "OK");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The result of the check is discarded; callers cannot await this method.
        /// </summary>
        public async void RequestBackgroundLocationPermission()
        {
            await CheckForBackgroundLocationPermission();
        }

        public async Task<bool> CheckForBackgroundLocationPermission()
        {
            // Returns true without prompting when permission is already granted. The system
            // request is made only if the user taps allow in the disclosure dialog; deny returns
            // false straight away.
            if (await Permissions.CheckStatusAsync<Permissions.LocationAlways>() == PermissionStatus.Granted)
            {
                return true;
            }
            bool allow = await Application.Current.MainPage.DisplayAlert(AppResources.BackgroundLocationPermission1, AppResources.BackgroundLocationDisclosure, AppResources.DisplayAlertAllow, AppResources.DisplayAlertDeny);
            return allow && await Permissions.RequestAsync<Permissions.LocationAlways>() == PermissionStatus.Granted;
        }

        #endregion

        #region Scan and connection

        public async Task<ObservableCollection<IScanResult>> Scan(int ms, Func<IScanResult, bool> filter)
        {
            // Results are keyed by device Uuid, so repeated advertisements from one reader keep
            // only the latest result and its Rssi. A null filter keeps every device.
            var found = new Dictionary<Guid, IScanResult>();
            using (CrossBleAdapter.Current.Scan(result =>
            {
                // The scan callback can run on another thread than the one that reads the results
                // afterwards, hence the lock on both sides.
                lock (found)
                {
                    if (filter == null || filter(result))
                    {
                        found[result.Device.Uuid] = result;
                    }
                }
            }))
            {
                // The scan runs for ms milliseconds. Leaving the using block disposes the
                // subscription, which ends the scan.
                await Task.Delay(ms);
            }
            lock (found)
            {
                return new ObservableCollection<IScanResult>(found.Values);
            }
        }

        /// <summary>
        /// Looks for the strongest known reader; it becomes Device when found.
        /// </summary>
        public async Task<IDevice> ScanBeacon(int ms)
        {
            // Expects "Devices" to hold a JSON object from name to Uuid, as LinkUp writes it.
            var known = JsonConvert.DeserializeObject<Dictionary<string, Guid>>((string)Application.Current.Properties["Devices"]);
            var results = await Scan(ms, result => known.ContainsValue(result.Device.Uuid));
            // Rssi is in negative dBm, so -50 sorts ahead of -70. If no known reader answers,
            // Device keeps its old value.
            var strongest = results.OrderByDescending(result => result.Rssi).FirstOrDefault();
            if (strongest == null)
            {
                return null;
            }
            Device = strongest.Device;
            return Device;
        }

        public void Connect(IDevice device, bool remember)
        {
            // Detaching from the previous device makes sure its later status changes no longer
            // reach this object.
            if (Device != null)
            {
                Device.StatusChanged -= Device_StatusChanged;
            }
            Device = device;
            this.remember = remember;
            // Removing before adding keeps the handler attached once even when the same device is
            // passed again.
            device.StatusChanged -= Device_StatusChanged;
            device.StatusChanged += Device_StatusChanged;
            // A device that is already connected raises no new Connected status, so LinkUp is
            // called directly.
            if (device.IsConnected())
            {
                LinkUp(device);
            }
            else
            {
                device.Connect();
            }
        }

        public async void ConnectionChainFix(IDevice device, int delayMs)
        {
            // Drops the link, waits delayMs, and reconnects with the remembered flag. Being async
            // void, it returns to the caller at the first await.
            device.CancelConnection();
            await Task.Delay(delayMs);
            Connect(device, remember);
        }

        void Device_StatusChanged(object sender, ConnectionStatus status)
        {
            var device = (IDevice)sender;
            // Ignores status events from a device that is no longer the current one, for example
            // the previous reader after a switch.
            if (device != Device)
            {
                return;
            }
            if (status == ConnectionStatus.Connected)
            {
                LinkUp(device);
            }
            else if (status == ConnectionStatus.Disconnected && IsConnected)
            {
                IsConnected = false;
                writeCharacteristic = null;
                OnConnected?.Invoke(this, false);
                if (logOut)
                {
                    logOut = false;
                    // Navigation and alerts must run on the main thread, while this event may
                    // arrive elsewhere.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.Navigation.PopToRootAsync();
                        await Application.Current.MainPage.DisplayAlert(AppResources.Error, AppResources.BluetoothDisconnect, "OK");
                    });
                }
            }
        }

        async void LinkUp(IDevice device)
        {
            var write = device.GetCharacteristic(ServiceUuid, WriteUuid);
            var notify = device.GetCharacteristic(ServiceUuid, NotifyUuid);
            // If either characteristic is missing, the method returns without marking the link
            // connected.
            if (write == null || notify == null)
            {
                return;
            }
            // Moves the handler off the previous notify characteristic, so replies are not
            // delivered twice after a reconnect.
            if (notifyCharacteristic != null)
            {
                notifyCharacteristic.Notified -= Characteristic_Notified;
            }
            notifyCharacteristic = notify;
            notify.Notified += Characteristic_Notified;
            await notify.EnableNotifications();
            // writeCharacteristic is assigned only after notifications are enabled, so no request
            // can be written before its reply could be received.
            writeCharacteristic = write;
            IsConnected = true;
            OnConnected?.Invoke(this, true);

            if (remember)
            {
                var known = JsonConvert.DeserializeObject<Dictionary<string, Guid>>((string)Application.Current.Properties["Devices"]);
                // The key is the device name, or the Uuid text when there is no name. A second
                // reader with the same name replaces the earlier entry.
                known[device.Name ?? device.Uuid.ToString()] = device.Uuid;
                Application.Current.Properties["Devices"] = JsonConvert.SerializeObject(known);
                await Application.Current.SavePropertiesAsync();
            }
        }

        public void Disconnect()
        {
            Device?.CancelConnection();
        }

        public void DisconnectAll()
        {
            foreach (var device in CrossBleAdapter.Current.GetConnectedDevices().ToList())
            {
                device.CancelConnection();
            }
        }

        public void LogOut()
        {
            // Cleared before disconnecting so Device_StatusChanged skips its alert; this method
            // navigates to the root itself.
            logOut = false;
            Disconnect();
            MainThread.BeginInvokeOnMainThread(async () => await Application.Current.MainPage.Navigation.PopToRootAsync());
        }

        #endregion

        #region Requests

        void Characteristic_Notified(object sender, byte[] frame)
        {
            // Frames shorter than the 4-byte header are dropped.
            if (frame == null || frame.Length < 4)
            {
                return;
            }
            var response = Decode(frame);
            OnResponse?.Invoke(this, response);
            // A reply is matched only by its command byte, whatever its result code.
            if (response.Command == pendingCommand)
            {
                pendingReply?.TrySetResult(response);
            }
        }

        static ResponseData Decode(byte[] frame)
        {
            // The declared length, low byte first, is capped at the bytes actually present. For
            // example, a 10-byte frame that declares 0x0100 (256) yields 6 data bytes. A length of
            // 0 leaves Data null.
            int length = Math.Min(frame[2] | frame[3] << 8, frame.Length - 4);
            var response = new ResponseData
            {
                Command = frame[0],
                Result = frame[1],
                Data = length > 0 ? frame.Skip(4).Take(length).ToArray() : null
            };
            byte[] data = response.Data ?? new byte[0];
            // Lists are parsed only from successful replies. Otherwise Users, Logs and
            // MasterFinger keep their defaults.
            if (response.Result == ResponseData.OK)
            {
                switch (response.Command)
                {
                    case 0x45:
                        // Users come as 12-byte records and log entries as 14-byte records.
                        response.Users = Records(data, 12).Select(record => new User { Data = record }).ToList();
                        break;
                    case 0x46:
                        response.Logs = Records(data, 14).Select(DecodeLog).ToList();
                        break;
                    case 0x48:
                        response.MasterFinger = data.Length > 0 && data[0] == 1;
                        break;
                }
            }
            return response;
        }

        static IEnumerable<byte[]> Records(byte[] data, int size)
        {
            // Only whole records are returned. For example, 30 bytes at size 12 give 2 records,
            // and the last 6 bytes are dropped.
            for (int offset = 0; offset + size <= data.Length; offset += size)
            {
                yield return data.Skip(offset).Take(size).ToArray();
            }
        }

        static Log DecodeLog(byte[] entry)
        {
            // Entry layout: byte 0 is the type, bytes 1 to 4 are seconds since 1970 in
            // BitConverter order, bytes 5 to 12 are the user id, and byte 13 holds the relay bits.
            // A value of 0x03 sets both relays.
            return new Log
            {
                Type = entry[0],
                DateTime = new DateTime(1970, 1, 1).AddSeconds(BitConverter.ToUInt32(entry, 1)),
                User = new User { Data = entry.Skip(5).Take(8).ToArray() },
                Relay1 = (entry[13] & 0x01) != 0,
                Relay2 = (entry[13] & 0x02) != 0
            };
        }

        async Task<ResponseData> Request(byte command, byte[] payload = null, int timeout = DefaultTimeout)
        {
            payload = payload ?? new byte[0];
            // Waiting on the lock happens before the connection check, so queued requests see the
            // link state at their turn.
            await requestLock.WaitAsync();
            try
            {
                // A local copy, because a disconnect can reset the field on another thread.
                var write = writeCharacteristic;
                if (!IsConnected || write == null)
                {
                    // No link means no reply: the caller waits as long as for a lost one.
                    await Task.Delay(timeout);
                    return new ResponseData { Timeout = true };
                }
                // Continuations run asynchronously, so TrySetResult in the notification callback
                // does not run the waiting caller's code on that callback's thread.
                var reply = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Set before the write so that a reply arriving quickly is not missed.
                pendingCommand = command;
                pendingReply = reply;
                try
                {
                    await write.Write(Frame(command, payload));
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return new ResponseData { Timeout = true };
                }
                // Whichever finishes first wins. A reply that arrives after the timeout only goes
                // to OnResponse, because pendingReply is cleared below.
                if (await Task.WhenAny(reply.Task, Task.Delay(timeout)) != reply.Task)
                {
                    return new ResponseData { Timeout = true };
                }
                // The task has already completed here, so Result does not block.
                return reply.Task.Result;
            }
            finally
            {
                pendingReply = null;
                requestLock.Release();
            }
        }

        /// <summary>
        /// The length goes as two bytes, low first. For example, a 300-byte payload gives 0x2C,
        /// 0x01; lengths above 65535 lose their high bits.
        /// </summary>
        static byte[] Frame(byte command, byte[] payload) => new byte[] { command, (byte)payload.Length, (byte)(payload.Length >> 8) }.Concat(payload).ToArray();

        /// <summary>
        /// The first 8 bytes of a user's Data form the id used in every per-user request. They are
        /// the same 8 bytes DecodeLog reads from log entries.
        /// </summary>
        static byte[] UserId(User user) => user.Data.Take(8).ToArray();

        static byte[] Join(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

        public Task<ResponseData> GetTimeWindow() => Request(0x0C);

        /// <summary>
        /// Payload is the relay, then ms low byte first. For example, 500 ms gives 0xF4, 0x01.
        /// </summary>
        public Task<ResponseData> WriteTimeWindow(int relay, ushort ms) => Request(0x0D, new byte[] { (byte)relay, (byte)ms, (byte)(ms >> 8) });

        /// <summary>
        /// Sends one enrolment step; the reader answers when the sensor has an image, and the
        /// answer comes through OnResponse.
        /// </summary>
        public async Task Enroll(byte[] slot, int step)
        {
            // Holds the same lock as Request so it cannot interleave with one. It sets no
            // pendingReply and waits for nothing.
            await requestLock.WaitAsync();
            try
            {
                if (IsConnected && writeCharacteristic != null)
                {
                    // The payload is the slot bytes followed by the step number.
                    await writeCharacteristic.Write(Frame(0x20, Join(slot, new[] { (byte)step })));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                requestLock.Release();
            }
        }

        /// <summary>
        /// Requests 0x21 differ only by their first payload byte (1, 2 or 3); variant 2 also
        /// carries the user id.
        /// </summary>
        public Task<ResponseData> GetFreeIDsV1() => Request(0x21, new byte[] { 1 });

        public Task<ResponseData> GetFreeIDsV2(User user) => Request(0x21, Join(new byte[] { 2 }, UserId(user)));

        public Task<ResponseData> GetFreeIDsV3() => Request(0x21, new byte[] { 3 });

        public Task<ResponseData> DeleteUser(User user) => Request(0x22, UserId(user));

        public Task<ResponseData> GetUsers() => Request(0x45);

        /// <summary>
        /// The offset goes as two bytes, low first; count keeps only its low byte, so 300 becomes
        /// 44.
        /// </summary>
        public Task<ResponseData> GetLog(short offset, int count) => Request(0x46, new byte[] { (byte)offset, (byte)(offset >> 8), (byte)count });

        public Task<ResponseData> SetClock()
        {
            // Local wall-clock time counted as seconds since 1970. It is sent as 4 bytes in
            // BitConverter order, the same order DecodeLog reads.
            uint seconds = (uint)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
            return Request(0x47, BitConverter.GetBytes(seconds));
        }

        public Task<ResponseData> GetMasterFingerStatus() => Request(0x48);

        public Task<ResponseData> LifeCheck() => Request(0x50);

        public Task<ResponseData> SoftwareInfo() => Request(0x5C);

        public Task<ResponseData> Update(byte[] data, int timeout) => Request(0x60, data, timeout);

        public Task<ResponseData> UnlockByPhoneRequest()
        {
            // Expects a key stored under the device Uuid's text in the app properties. Only its
            // first 4 bytes are sent.
            var key = (byte[])Application.Current.Properties[Device.Uuid.ToString()];
            return Request(0xC1, key.Take(4).ToArray());
        }

        public Task<ResponseData> UnlockByPhoneResponse(byte[] answer) => Request(0xC2, answer);

        public Task<ResponseData> UseCode(string code) => Request(0xC3, Encoding.ASCII.GetBytes(code));

        public Task<ResponseData> EnrollPhone(User user, string name) => Request(0xC7, Join(UserId(user), Encoding.ASCII.GetBytes(name)));

        /// <summary>
        /// Field selectors are 1 name, 2 relays, 3 code, 4 blocking and 5 unlock by phone.
        /// WriteUserField is used with 1 to 4.
        /// </summary>
        Task<ResponseData> ReadUserField(byte field, User user) => Request(0xC8, Join(new[] { field }, UserId(user)));

        public Task<ResponseData> ReadUsername(User user) => ReadUserField(1, user);

        public Task<ResponseData> ReadUserRelay(User user) => ReadUserField(2, user);

        public Task<ResponseData> ReadUserCode(User user) => ReadUserField(3, user);

        public Task<ResponseData> ReadUserBlocking(User user) => ReadUserField(4, user);

        public Task<ResponseData> ReadUserUnlockByPhone(User user) => ReadUserField(5, user);

        /// <summary>
        /// Payload is the field, the 8-byte user id, then the value.
        /// </summary>
        Task<ResponseData> WriteUserField(byte field, User user, byte[] value) => Request(0xC9, Join(new[] { field }, UserId(user), value));

        public Task<ResponseData> WriteUsername(User user, byte[] name) => WriteUserField(1, user, name ?? new byte[0]);

        /// <summary>
        /// The flags are sent as given; callers pass them inverted (true: relay not allowed).
        /// </summary>
        public Task<ResponseData> WriteUserRelay(User user, bool relay1, bool relay2) => WriteUserField(2, user, new[] { (byte)((relay1 ? 1 : 0) | (relay2 ? 2 : 0)) });

        public Task<ResponseData> WriteUserCode(User user, string code) => WriteUserField(3, user, Encoding.ASCII.GetBytes(code ?? ""));

        public Task<ResponseData> WriteUserBlocking(User user, bool blocked) => WriteUserField(4, user, new[] { (byte)(blocked ? 1 : 0) });

        /// <summary>
        /// An empty 0xCA payload reads the code and a non-empty one sets it. 0xCB uses the same
        /// split for security.
        /// </summary>
        public Task<ResponseData> ReadResetCode() => Request(0xCA);

        public Task<ResponseData> SetResetCode(string code) => Request(0xCA, Encoding.ASCII.GetBytes(code));

        public Task<ResponseData> GetSecurity() => Request(0xCB);

        public Task<ResponseData> SetSecurity(byte level) => Request(0xCB, new[] { level });

        #endregion

        /// <summary>
        /// Reads the model, revision and firmware checksum that the other pages depend on.
        /// </summary>
        public async Task GetDeviceInfo()
        {
            var life = await LifeCheck();
            // Checking Command skips timed-out replies, whose Command stays at its default. A
            // missing or short reply leaves the fields as they were.
            if (life.Command == 0x50 && life.Data != null && life.Data.Length > 1)
            {
                supportsCoreFunctions = life.Data[1] >> 4 >= 11;
            }
            var info = await SoftwareInfo();
            if (info.Command == 0x5C && info.Data != null && info.Data.Length >= 4)
            {
                // The first 4 data bytes are reversed into a most-significant-first hex string.
                // For example, 78 56 34 12 becomes "0x12345678". The remaining bytes are read as
                // text and searched for "7020".
                CRC = "0x" + BitConverter.ToString(info.Data.Take(4).Reverse().ToArray()).Replace("-", "").ToLower();
                isBioKey7020 = Encoding.UTF8.GetString(info.Data, 4, info.Data.Length - 4).Contains("7020");
            }
        }

        /// <summary>
        /// CRC-32 (IEEE), low byte first.
        /// </summary>
        public static byte[] CalculateCRC32(byte[] data)
        {
            // Uses the reflected polynomial, a start value of all ones and a final inversion. For
            // "123456789" the result is 0xCBF43926, which BitConverter gives as 26 39 F4 CB on
            // little-endian platforms.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return BitConverter.GetBytes(~crc);
        }

        public void PrintByteArray(byte[] bytes, string name)
        {
            Console.WriteLine(name + ": " + (bytes == null ? "null" : BitConverter.ToString(bytes)));
        }
    }
}
