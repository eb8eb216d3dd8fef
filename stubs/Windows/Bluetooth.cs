// Stand-in for the Windows Runtime's Bluetooth LE advertisement watcher: a radio that exists only
// when BLE_ADVERTS names a file. Until Stop(), each line of that file,
// "<address, 12 hex digits> <rssi> <company id, 4 hex digits> <data, hex>", is heard once a second.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        /// <summary>
        /// Only Length, read-only; the Windows IBuffer also has Capacity and lets Length be set.
        /// </summary>
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public uint Length { get { return (uint)Bytes.Length; } }
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int at;

        private DataReader(byte[] bytes) { this.bytes = bytes; }

        /// <summary>
        /// Accepts only this stub's ByteBuffer and throws InvalidCastException for any other
        /// IBuffer; the Windows DataReader reads any buffer.
        /// </summary>
        public static DataReader FromBuffer(IBuffer buffer) { return new DataReader(((ByteBuffer)buffer).Bytes); }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, at, value, 0, value.Length);
            at += value.Length;
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public sealed class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public ulong BluetoothAddress { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private volatile bool running;

        /// <summary>
        /// Stored but ignored; in Windows, Active scanning also delivers scan responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            string file = Environment.GetEnvironmentVariable("BLE_ADVERTS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new InvalidOperationException("The device is not ready (no Bluetooth LE radio).");
            running = true;
            new Thread(() => Listen(file)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Only clears the flag; the Windows watcher also raises Stopped, which this stub lacks.
        /// </summary>
        public void Stop() { running = false; }

        private void Listen(string file)
        {
            while (running)
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length < 4) continue;
                    byte[] data = new byte[f[3].Length / 2];
                    for (int i = 0; i < data.Length; i++) data[i] = byte.Parse(f[3].Substring(2 * i, 2), NumberStyles.HexNumber);
                    BluetoothLEAdvertisement ad = new BluetoothLEAdvertisement();
                    ad.ManufacturerData.Add(new BluetoothLEManufacturerData {
                        CompanyId = ushort.Parse(f[2], NumberStyles.HexNumber), Data = new ByteBuffer(data) });
                    var handler = Received;
                    if (running && handler != null) handler(this, new BluetoothLEAdvertisementReceivedEventArgs {
                        Advertisement = ad,
                        RawSignalStrengthInDBm = short.Parse(f[1], CultureInfo.InvariantCulture),
                        BluetoothAddress = ulong.Parse(f[0], NumberStyles.HexNumber) });
                }
                Thread.Sleep(1000);
            }
        }
    }
}
