// Reader stand-in: one simulated fingerprint door reader (not the real device). It keeps its own
// state (users, templates, log, clock, settings, sensor) and computes every reply of the wire
// protocol in design.md section 3.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Plugin.BluetoothLE;

namespace ReaderStandIn
{
    public class LogRecord
    {
        public byte Type;      // 0 opened, 1 denied, 2 user enrolled, 3 user deleted
        public uint Time;      // reader clock, seconds since 1970
        public byte[] UserId;  // 8 bytes, zeros when unknown
        public byte Relays;    // bit0 relay 1, bit1 relay 2
    }

    public class Reader : IDevice
    {
        internal static readonly Guid ServiceUuid = Guid.Parse("b1e0c0de-0000-4000-8000-00805f9b34fb");
        internal static readonly Guid WriteUuid = Guid.Parse("b1e0c0de-0001-4000-8000-00805f9b34fb");
        internal static readonly Guid NotifyUuid = Guid.Parse("b1e0c0de-0002-4000-8000-00805f9b34fb");

        const byte OK = 0x80, ERROR = 0x81, DB_FULL = 0x84, IDS_UNKNOWN = 0x87, NOT_RECOGNIZED = 0x89,
            NO_IMAGE = 0x8A, AUTH_FAILED = 0x8C;
        const int Capacity = 15;

        sealed class Template { public byte[] Record; public string Finger; }

        sealed class User
        {
            public byte[] Id;
            public byte[] Name;             // null: no name
            public byte Relays = 3;         // allowed relays
            public string Code = "";
            public bool Blocked;
            public string PhoneName;        // null: no phone
            public byte[] Phone;            // phone id (4) + AES key (16)
        }

        readonly object gate = new object();
        readonly ReaderAdapter adapter;
        readonly byte revision;
        readonly string info;
        readonly bool is7020;

        // Connection
        ConnectionStatus status;
        bool inRange = true;
        int attempt;
        Characteristic writeChar, notifyChar;
        bool notifying;
        Task events = Task.CompletedTask;

        // Device state
        readonly List<Template> templates = new List<Template>();
        readonly Dictionary<string, User> users = new Dictionary<string, User>();  // exactly the ids with a record
        readonly List<LogRecord> log = new List<LogRecord>();                      // oldest first
        ushort relay1Ms = 1000, relay2Ms = 3000, deleted;
        byte security = 3;
        string resetCode = "000000";
        uint clockBase = (uint)(DateTime.Now - DateTime.UnixEpoch).TotalSeconds;  // local time as if UTC
        readonly Stopwatch clockRun = Stopwatch.StartNew();
        uint firmwareCrc;
        string finger;                          // on the sensor, or null
        int enrollSlot = -1, enrollSteps;       // enrolment in progress, or -1
        byte[] heldEnroll;                      // a 7020's enrol step waiting for a finger, or null
        byte[] phoneId, challenge;
        int updateState, packetsLeft, imageSize; // 0 idle, 1 collecting, 2 expecting the CRC
        List<byte> image;

        internal Reader(ReaderAdapter adapter, int index, string name, int rssi, string revision, string info)
        {
            this.adapter = adapter;
            Name = name;
            Rssi = rssi;
            var parts = revision.Split('.');
            this.revision = (byte)(int.Parse(parts[0]) << 4 | (parts.Length > 1 ? int.Parse(parts[1]) : 0));
            this.info = info;
            is7020 = info.Contains("7020");
            string address = "00:1A:7D:DA:71:" + index.ToString("X2");
            NativeDevice = new NativeReader(address);
            Uuid = Guid.Parse("00000000-0000-0000-0000-" + address.Replace(":", ""));
            firmwareCrc = Crc32(Encoding.UTF8.GetBytes(info));
        }

        public string Name { get; }
        public Guid Uuid { get; }
        public object NativeDevice { get; }
        public int Rssi { get; }
        public ConnectionStatus Status { get { lock (gate) return status; } }
        public event EventHandler<ConnectionStatus> StatusChanged;

        public uint FirmwareCrc { get { lock (gate) return firmwareCrc; } }
        public IReadOnlyList<LogRecord> Log { get { lock (gate) return log.ToList(); } }

        /// <summary>False drops the link and hides the reader from scans.</summary>
        public bool InRange
        {
            get { lock (gate) return inRange; }
            set { lock (gate) { inRange = value; if (!value) DropLink(); } }
        }

        public void Connect()
        {
            lock (gate)
            {
                if (status != ConnectionStatus.Disconnected) return;
                SetStatus(ConnectionStatus.Connecting);
                int mine = ++attempt;
                Task.Delay(150).ContinueWith(_ =>
                {
                    lock (gate)
                    {
                        if (attempt != mine || status != ConnectionStatus.Connecting || !inRange
                            || adapter.Status != AdapterStatus.PoweredOn) return;  // stays Connecting
                        writeChar = new Characteristic(this, WriteUuid);
                        notifyChar = new Characteristic(this, NotifyUuid);
                        notifying = false;
                        SetStatus(ConnectionStatus.Connected);
                    }
                });
            }
        }

        public void CancelConnection()
        {
            lock (gate) { attempt++; SetStatus(ConnectionStatus.Disconnected); }
        }

        internal void DropLink()
        {
            lock (gate) if (status == ConnectionStatus.Connected) SetStatus(ConnectionStatus.Disconnected);
        }

        public IGattCharacteristic GetCharacteristic(Guid service, Guid characteristic)
        {
            lock (gate)
            {
                if (status != ConnectionStatus.Connected || service != ServiceUuid) return null;
                return characteristic == WriteUuid ? writeChar : characteristic == NotifyUuid ? notifyChar : null;
            }
        }

        /// <summary>A finger (any name) lies on the sensor; outside an enrolment it is identified.</summary>
        public void PutFinger(string name)
        {
            lock (gate)
            {
                finger = name;
                if (heldEnroll != null) { var frame = heldEnroll; heldEnroll = null; Send(Handle(frame)); return; }
                if (enrollSlot >= 0) return;
                var t = templates.FirstOrDefault(x => x.Finger == name);
                if (t == null) AddLog(1, null);
                else Open(users[Key(t.Record)]);
            }
        }

        public void LiftFinger() { lock (gate) finger = null; }

        // Called under the lock. A dropped link abandons a pending enrolment and update.
        void SetStatus(ConnectionStatus s)
        {
            if (status == s) return;
            status = s;
            if (s == ConnectionStatus.Disconnected)
            {
                writeChar = notifyChar = null;
                heldEnroll = null;
                notifying = false;
                enrollSlot = -1;
                updateState = 0;
            }
            Post(() => StatusChanged?.Invoke(this, s), 0);
        }

        // Raises events in order, each on a thread-pool thread, never inside the caller.
        void Post(Action raise, int delayMs)
        {
            lock (gate)
                events = events.ContinueWith(async _ =>
                {
                    if (delayMs > 0) await Task.Delay(delayMs);
                    try { raise(); } catch (Exception e) { Console.Error.WriteLine(e); }
                }, TaskScheduler.Default).Unwrap();
        }

        void EnableNotifications(Characteristic c)
        {
            lock (gate)
            {
                if (c != notifyChar || status != ConnectionStatus.Connected)
                    throw new InvalidOperationException("Not the notify characteristic of a connected reader.");
                notifying = true;
            }
        }

        void Write(Characteristic c, byte[] frame)
        {
            lock (gate)
            {
                if (c != writeChar || status != ConnectionStatus.Connected)
                    throw new InvalidOperationException("Not the write characteristic of a connected reader.");
                // A 7020 answers an enrol step once a finger lies on the sensor.
                heldEnroll = is7020 && finger == null && frame?.Length > 0 && frame[0] == 0x20 ? frame : null;
                if (heldEnroll == null) Send(Handle(frame));
            }
        }

        // Called under the lock.
        void Send(byte[] reply)
        {
            if (!notifying) return;
            var n = notifyChar;
            Post(() => { bool alive; lock (gate) alive = notifyChar == n; if (alive) n.Raise(reply); }, 3);
        }

        // ---- Protocol ----

        byte[] Handle(byte[] frame)
        {
            byte cmd = frame != null && frame.Length > 0 ? frame[0] : (byte)0;
            (byte result, byte[] data) r;
            try
            {
                Need(frame != null && frame.Length >= 3 && frame.Length == 3 + U16(frame, 1));
                r = Execute(cmd, frame.Skip(3).ToArray());
            }
            catch (FormatException) { r = (ERROR, null); }
            var data = r.data ?? Array.Empty<byte>();
            return new byte[] { cmd, r.result, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
        }

        (byte, byte[]) Execute(byte cmd, byte[] p)
        {
            switch (cmd)
            {
                case 0x0C:
                    return (OK, Cat(Le16(relay1Ms), Le16(relay2Ms)));
                case 0x0D:
                    Need(p.Length == 3 && p[0] <= 1);
                    if (p[0] == 0) relay1Ms = U16(p, 1); else relay2Ms = U16(p, 1);
                    return (OK, null);
                case 0x20: return Enroll(p);
                case 0x21: return FreeSlot(p);
                case 0x22: return DeleteUser(p);
                case 0x45:
                    return (OK, templates.SelectMany(t => t.Record).ToArray());
                case 0x46:
                    Need(p.Length == 3);
                    return (OK, Enumerable.Reverse(log).Skip(U16(p, 0)).Take(p[2])
                        .SelectMany(e => Cat(new[] { e.Type }, Le32(e.Time), e.UserId, new[] { e.Relays })).ToArray());
                case 0x47:
                    Need(p.Length == 4);
                    clockBase = U32(p, 0);
                    clockRun.Restart();
                    return (OK, null);
                case 0x48:
                    var masters = templates.Where(t => IsMaster(t.Record)).ToList();
                    bool master = masters.Count == 0 || (finger != null && masters.Any(t => t.Finger == finger));
                    return (OK, new[] { (byte)(master ? 1 : 0) });
                case 0x50:
                    return (OK, Cat(new byte[] { 0x21, revision }, Le16(Capacity), Le16(Capacity - templates.Count),
                        Le16(templates.Count), Le16(deleted)));
                case 0x5C:
                    return (OK, Cat(Le32(firmwareCrc), Encoding.UTF8.GetBytes(info)));
                case 0x60: return Update(p);
                case 0xC1:
                    Need(p.Length == 4);
                    phoneId = p;
                    challenge = RandomNumberGenerator.GetBytes(16);
                    return (OK, challenge);
                case 0xC2: return PhoneAnswer(p);
                case 0xC3:
                    string code = Ascii(p);
                    var byCode = users.Values.FirstOrDefault(u => !u.Blocked && u.Code.Length > 0 && u.Code == code);
                    if (byCode == null) { AddLog(1, null); return (NOT_RECOGNIZED, null); }
                    Open(byCode);
                    return (OK, null);
                case 0xC7: return EnrollPhone(p);
                case 0xC8: return ReadField(p);
                case 0xC9: return WriteField(p);
                case 0xCA:
                    if (p.Length > 0)
                    {
                        Need(p.Length == 6 && p.All(b => b >= '0' && b <= '9'));
                        resetCode = Ascii(p);
                    }
                    return (OK, Encoding.ASCII.GetBytes(resetCode));
                case 0xCB:
                    if (p.Length > 0)
                    {
                        Need(p.Length == 1 && p[0] <= 6);
                        security = p[0];
                    }
                    return (OK, new[] { security });
                default:
                    return (ERROR, null);
            }
        }

        (byte, byte[]) Enroll(byte[] p)
        {
            Need(p.Length == 12 || p.Length == 13);   // slot record + step byte (ignored)
            int slot = U16(p, 10);
            if (slot >= Capacity || templates.Any(t => SlotOf(t) == slot)) return (ERROR, null);
            if (slot != enrollSlot) { enrollSlot = slot; enrollSteps = 0; }
            if (finger == null) return (NO_IMAGE, null);
            enrollSteps++;
            byte[] record = Cat(p.Take(8).ToArray(), new byte[] { 0, 0 }, Le16(slot));
            byte[] reply = p.Take(12).ToArray();
            if (is7020)
            {
                reply = (byte[])record.Clone();
                reply[9] = (byte)(enrollSteps == 1 || enrollSteps == 9 ? 0x63 : 0x62);
            }
            if (enrollSteps == (is7020 ? 9 : 8))
            {
                templates.Add(new Template { Record = record, Finger = finger });
                string key = Key(record);
                if (!users.TryGetValue(key, out var user))
                    users[key] = user = new User { Id = record.Take(8).ToArray() };
                AddLog(2, user.Id);
                enrollSlot = -1;
            }
            return (OK, reply);
        }

        (byte, byte[]) FreeSlot(byte[] p)
        {
            Need(p.Length == 1 && (p[0] == 1 || p[0] == 3) || p.Length == 9 && p[0] == 2);
            int free = Enumerable.Range(0, Capacity).Where(s => templates.All(t => SlotOf(t) != s)).DefaultIfEmpty(-1).First();
            if (free < 0) return (DB_FULL, null);
            uint number = templates.Count == 0 ? 1 : templates.Max(t => U32(t.Record, 0)) + 1;
            byte[] id = p[0] == 2 ? p.Skip(1).ToArray()
                : Cat(Le32(number), Enumerable.Repeat(p[0] == 3 ? (byte)0xFF : (byte)0, 4).ToArray());
            return (OK, Cat(id, new byte[] { 0, 0 }, Le16(free)));
        }

        (byte, byte[]) DeleteUser(byte[] p)
        {
            Need(p.Length == 8);
            string key = Key(p);
            if (!users.Remove(key, out var user)) return (IDS_UNKNOWN, null);
            deleted += (ushort)templates.RemoveAll(t => Key(t.Record) == key);
            AddLog(3, user.Id);
            return (OK, null);
        }

        (byte, byte[]) Update(byte[] p)
        {
            switch (updateState)
            {
                case 0:
                    Need(p.Length == 5);
                    packetsLeft = U16(p, 0);
                    imageSize = p[2] | p[3] << 8 | p[4] << 16;
                    image = new List<byte>();
                    updateState = packetsLeft == 0 ? 2 : 1;
                    return (OK, null);
                case 1:
                    image.AddRange(p);
                    if (--packetsLeft == 0) updateState = 2;
                    return (OK, null);
                default:
                    updateState = 0;
                    uint crc = Crc32(image);
                    if (p.Length != 4 || image.Count != imageSize || U32(p, 0) != crc) return (ERROR, null);
                    firmwareCrc = crc;
                    return (OK, null);
            }
        }

        (byte, byte[]) PhoneAnswer(byte[] p)
        {
            byte[] expected = challenge;
            challenge = null;  // used once
            var owner = phoneId == null ? null
                : users.Values.FirstOrDefault(u => u.Phone != null && u.Phone.Take(4).SequenceEqual(phoneId));
            if (owner != null && !owner.Blocked && expected != null && p.Length == 16)
            {
                using var aes = Aes.Create();
                aes.Key = owner.Phone.Skip(4).ToArray();
                if (aes.EncryptEcb(expected, PaddingMode.None).SequenceEqual(p)) { Open(owner); return (OK, null); }
            }
            AddLog(1, owner?.Id);
            return (AUTH_FAILED, null);
        }

        (byte, byte[]) EnrollPhone(byte[] p)
        {
            Need(p.Length >= 8);
            var user = FindUser(p);
            if (user == null) return (IDS_UNKNOWN, null);
            string name = Ascii(p.Skip(8).ToArray());
            if (name.Length == 0) { user.PhoneName = null; user.Phone = null; return (OK, null); }
            if (user.Phone == null)
            {
                byte[] phone;
                do phone = RandomNumberGenerator.GetBytes(20);
                while (users.Values.Any(u => u.Phone != null && u.Phone.Take(4).SequenceEqual(phone.Take(4))));
                user.Phone = phone;
            }
            user.PhoneName = name;
            return (OK, user.Phone);
        }

        (byte, byte[]) ReadField(byte[] p)
        {
            Need(p.Length == 9 && p[0] >= 1 && p[0] <= 5);
            var u = FindUser(p.Skip(1).ToArray());
            if (u == null) return (IDS_UNKNOWN, null);
            switch (p[0])
            {
                case 1: return (OK, u.Name);
                case 2: return (OK, new[] { u.Relays });
                case 3: return (OK, Cat(Encoding.ASCII.GetBytes(u.Code), new byte[] { 0 }));
                case 4: return (OK, new[] { (byte)(u.Blocked ? 1 : 0) });
                default: return (OK, u.Phone == null ? null : Cat(Encoding.ASCII.GetBytes(u.PhoneName), new byte[] { 0 }));
            }
        }

        (byte, byte[]) WriteField(byte[] p)
        {
            Need(p.Length >= 9 && p[0] >= 1 && p[0] <= 4);
            byte[] value = p.Skip(9).ToArray();
            Need(p[0] == 1 || p[0] == 3 || value.Length == 1);
            var u = FindUser(p.Skip(1).ToArray());
            if (u == null) return (IDS_UNKNOWN, null);
            switch (p[0])
            {
                case 1: u.Name = value; break;
                case 2: u.Relays = (byte)(~value[0] & 3); break;  // the app sends the denied bits
                case 3: u.Code = Ascii(value); break;
                default: u.Blocked = (value[0] & 1) != 0; break;
            }
            return (OK, null);
        }

        // ---- Helpers (called under the lock) ----

        void Open(User u)
        {
            if (u.Blocked) AddLog(1, u.Id);
            else AddLog(0, u.Id, u.Relays);
        }

        void AddLog(byte type, byte[] userId, byte relays = 0) =>
            log.Add(new LogRecord { Type = type, Time = clockBase + (uint)clockRun.Elapsed.TotalSeconds,
                UserId = (byte[])(userId ?? new byte[8]).Clone(), Relays = relays });

        User FindUser(byte[] idFirst8) => users.TryGetValue(Key(idFirst8), out var u) ? u : null;

        static string Key(byte[] b) => Convert.ToHexString(b, 0, 8);
        static bool IsMaster(byte[] record) => U32(record, 4) == 0xFFFFFFFF;
        static int SlotOf(Template t) => U16(t.Record, 10);
        static string Ascii(byte[] b) => Encoding.ASCII.GetString(b).TrimEnd('\0');
        static ushort U16(byte[] b, int i) => (ushort)(b[i] | b[i + 1] << 8);
        static uint U32(byte[] b, int i) => (uint)(b[i] | b[i + 1] << 8 | b[i + 2] << 16 | b[i + 3] << 24);
        static byte[] Le16(int v) => new[] { (byte)v, (byte)(v >> 8) };
        static byte[] Le32(uint v) => new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) };
        static byte[] Cat(params byte[][] parts) => parts.SelectMany(x => x).ToArray();
        static void Need(bool ok) { if (!ok) throw new FormatException(); }

        /// <summary>CRC-32 (IEEE 802.3, reflected, poly 0xEDB88320, init and xorout 0xFFFFFFFF).</summary>
        internal static uint Crc32(IEnumerable<byte> data)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
            }
            return ~c;
        }

        sealed class Characteristic : IGattCharacteristic
        {
            readonly Reader reader;
            internal Characteristic(Reader reader, Guid uuid) { this.reader = reader; Uuid = uuid; }
            public Guid Uuid { get; }
            public event EventHandler<byte[]> Notified;
            public Task Write(byte[] value) { reader.Write(this, value); return Task.CompletedTask; }
            public Task EnableNotifications() { reader.EnableNotifications(this); return Task.CompletedTask; }
            internal void Raise(byte[] value) => Notified?.Invoke(this, value);
        }
    }
}
