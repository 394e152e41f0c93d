// Reader stand-in: the radio environment of simulated fingerprint door readers (not the real
// devices). The host puts a ReaderAdapter into CrossBleAdapter.Current.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Plugin.BluetoothLE;

namespace ReaderStandIn
{
    public class ReaderAdapter : IAdapter
    {
        readonly List<Reader> readers = new List<Reader>();
        volatile AdapterStatus status = AdapterStatus.PoweredOn;

        ReaderAdapter() { }

        /// <summary>Readers from a JSON array file; null gives one default reader, model 7020.</summary>
        public static ReaderAdapter Load(string readersJsonPath)
        {
            var configs = readersJsonPath == null
                ? new List<ReaderConfig> { new ReaderConfig { Name = "Door reader 7020" } }
                : JsonSerializer.Deserialize<List<ReaderConfig>>(File.ReadAllText(readersJsonPath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var adapter = new ReaderAdapter();
            for (int i = 0; i < configs.Count; i++)
            {
                var c = configs[i];
                adapter.readers.Add(new Reader(adapter, i + 1, c.Name, c.Rssi ?? -60,
                    c.Revision ?? "11.5", c.Info ?? "Model 7020 v11.5"));
            }
            return adapter;
        }

        public IReadOnlyList<Reader> Readers => readers;

        /// <summary>Anything but PoweredOn hides all readers from scans, keeps connection attempts
        /// pending and drops the links that are up.</summary>
        public AdapterStatus Status
        {
            get => status;
            set
            {
                status = value;
                if (value != AdapterStatus.PoweredOn)
                    foreach (var r in readers) r.DropLink();
            }
        }

        /// <summary>Reports every reader in range about every 100 ms, until disposed.</summary>
        public IDisposable Scan(Action<IScanResult> found)
        {
            var handle = new ScanHandle();
            Task.Run(async () =>
            {
                while (!handle.Stopped)
                {
                    if (status == AdapterStatus.PoweredOn)
                        foreach (var r in readers)
                        {
                            if (handle.Stopped || !r.InRange) continue;
                            try { found(new ScanResult(r, r.Rssi)); }
                            catch (Exception e) { Console.Error.WriteLine(e); }
                        }
                    await Task.Delay(100);
                }
            });
            return handle;
        }

        public IEnumerable<IDevice> GetConnectedDevices() =>
            readers.Where(r => r.Status == ConnectionStatus.Connected).ToList();

        sealed class ScanHandle : IDisposable
        {
            public volatile bool Stopped;
            public void Dispose() => Stopped = true;
        }

        sealed record ScanResult(IDevice Device, int Rssi) : IScanResult;

        sealed class ReaderConfig
        {
            public string Name { get; set; }
            public int? Rssi { get; set; }
            public string Revision { get; set; }
            public string Info { get; set; }
        }
    }

    /// <summary>What IDevice.NativeDevice holds for a simulated reader.</summary>
    public class NativeReader
    {
        internal NativeReader(string address) => Address = address;
        public string Address { get; }
    }
}
