/*
 * Wraps the app's Bluetooth LE adapter so tests can drop incoming notification frames and alter
 * outgoing writes, while everything else passes straight through. Install swaps itself in as
 * CrossBleAdapter.Current around whichever adapter was there, so it must run after that adapter is
 * set and before the app scans. Devices from scans and connected-device lookups are each wrapped
 * in one cached Link. Each characteristic a Link returns is wrapped in a Channel, and every
 * Channel consults the two hooks on the shared Radio at the moment a frame passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BluetoothLE;

namespace BioIntercom.Tests
{
    /// <summary>
    /// The radio between the phone and the readers, for tests: it passes everything on, except the
    /// replies a test loses and the requests it corrupts on the way.
    /// </summary>
    sealed class Radio : IAdapter
    {
        readonly IAdapter air;
        /// <summary>
        /// Keyed by the underlying device, so repeated scans and lookups hand back the same Link
        /// and keep its StatusChanged subscribers.
        /// </summary>
        readonly ConcurrentDictionary<IDevice, Link> links = new ConcurrentDictionary<IDevice, Link>();

        /// <summary>
        /// Returning true drops that notification frame before the app sees it; the default keeps
        /// every frame.
        /// </summary>
        public Func<byte[], bool> LoseReply = frame => false;
        /// <summary>
        /// Applied to every written value, and the returned array is what the reader receives; the
        /// default returns it unchanged.
        /// </summary>
        public Func<byte[], byte[]> Corrupt = frame => frame;

        Radio(IAdapter air) => this.air = air;

        public static Radio Install() => (Radio)(CrossBleAdapter.Current = new Radio(CrossBleAdapter.Current));

        public AdapterStatus Status => air.Status;

        public IDisposable Scan(Action<IScanResult> found) => air.Scan(result => found(new Seen { Device = Wrap(result.Device), Rssi = result.Rssi }));

        public IEnumerable<IDevice> GetConnectedDevices() => air.GetConnectedDevices().Select(Wrap);

        IDevice Wrap(IDevice device) => links.GetOrAdd(device, d => new Link(d, this));

        sealed class Seen : IScanResult
        {
            public IDevice Device { get; set; }
            public int Rssi { get; set; }
        }

        sealed class Link : IDevice
        {
            readonly IDevice device;
            readonly Radio radio;

            public Link(IDevice device, Radio radio)
            {
                this.device = device;
                this.radio = radio;
                // Re-raises with the Link as sender, so handlers see the wrapped device rather
                // than the raw one.
                device.StatusChanged += (sender, status) => StatusChanged?.Invoke(this, status);
            }

            public string Name => device.Name;
            public Guid Uuid => device.Uuid;
            public object NativeDevice => device.NativeDevice;
            public ConnectionStatus Status => device.Status;

            public event EventHandler<ConnectionStatus> StatusChanged;

            public void Connect() => device.Connect();

            public void CancelConnection() => device.CancelConnection();

            public IGattCharacteristic GetCharacteristic(Guid serviceUuid, Guid characteristicUuid)
            {
                var characteristic = device.GetCharacteristic(serviceUuid, characteristicUuid);
                return characteristic == null ? null : new Channel(characteristic, radio);
            }
        }

        sealed class Channel : IGattCharacteristic
        {
            readonly IGattCharacteristic characteristic;
            readonly Radio radio;

            public Channel(IGattCharacteristic characteristic, Radio radio)
            {
                this.characteristic = characteristic;
                this.radio = radio;
                characteristic.Notified += (sender, frame) =>
                {
                    // The field is read on each frame, so a test can swap the hook in the middle
                    // of a session.
                    if (!radio.LoseReply(frame))
                    {
                        Notified?.Invoke(this, frame);
                    }
                };
            }

            public Guid Uuid => characteristic.Uuid;

            public event EventHandler<byte[]> Notified;

            public Task Write(byte[] value) => characteristic.Write(radio.Corrupt(value));

            public Task EnableNotifications() => characteristic.EnableNotifications();
        }
    }
}
