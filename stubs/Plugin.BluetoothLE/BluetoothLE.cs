// Stand-in for the Plugin.BluetoothLE package, which NuGet does not serve: only the types the
// app names and the members BluetoothConn calls. The adapter itself comes from the host platform
// (here the reader stand-in), which puts it into CrossBleAdapter.Current.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus { Unknown, PoweredOff, PoweredOn }

    public enum ConnectionStatus { Disconnected, Connecting, Connected }

    public static class CrossBleAdapter
    {
        public static IAdapter Current { get; set; }
    }

    public interface IAdapter
    {
        AdapterStatus Status { get; }

        /// <summary>Reports each device seen until the returned handle is disposed.</summary>
        IDisposable Scan(Action<IScanResult> found);

        IEnumerable<IDevice> GetConnectedDevices();
    }

    public interface IScanResult
    {
        IDevice Device { get; }
        int Rssi { get; }
    }

    public interface IDevice
    {
        string Name { get; }
        Guid Uuid { get; }
        object NativeDevice { get; }
        ConnectionStatus Status { get; }

        /// <summary>Raised whenever Status changes.</summary>
        event EventHandler<ConnectionStatus> StatusChanged;

        /// <summary>Starts a connection attempt; StatusChanged tells when the link is up.</summary>
        void Connect();

        /// <summary>Drops the link or gives up a pending attempt.</summary>
        void CancelConnection();

        /// <summary>The characteristic of a connected device, or null.</summary>
        IGattCharacteristic GetCharacteristic(Guid serviceUuid, Guid characteristicUuid);
    }

    public interface IGattCharacteristic
    {
        Guid Uuid { get; }

        Task Write(byte[] value);

        /// <summary>Raised with each notification once EnableNotifications has run.</summary>
        event EventHandler<byte[]> Notified;

        Task EnableNotifications();
    }

    public static class DeviceExtensions
    {
        public static bool IsConnected(this IDevice device) => device.Status == ConnectionStatus.Connected;
    }
}
