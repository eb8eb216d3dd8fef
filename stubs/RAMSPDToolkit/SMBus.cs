// Stand-in for RAMSPDToolkit: SMBus detection and byte transfers through PawnIO's
// ioctl_smbus_xfer.
using System;
using System.Collections.Generic;
using RAMSPDToolkit.I2CSMBus.Interop.PawnIO;
using RAMSPDToolkit.Windows.Driver;
using RAMSPDToolkit.Windows.Driver.Interfaces;

namespace RAMSPDToolkit.I2CSMBus
{
    public abstract class SMBusInterface
    {
        /// <summary>The byte read, or a negative number when the transfer failed.</summary>
        public abstract int ReadByteData(byte address, byte command);
        public abstract int WriteByteData(byte address, byte command, byte value);
    }

    public static class SMBusManager
    {
        public static List<SMBusInterface> RegisteredSMBuses { get; } = new List<SMBusInterface>();

        public static void DetectSMBuses()
        {
            RegisteredSMBuses.Clear();
            if (DriverManager.Driver == null) return;
            foreach (PawnIOSMBusIdentifier id in Enum.GetValues(typeof(PawnIOSMBusIdentifier)))
            {
                IPawnIOModule module = DriverManager.Driver.LoadModule(id);
                if (module != null) RegisteredSMBuses.Add(new SMBusPawnIO(module));
            }
        }
    }
}

namespace RAMSPDToolkit.I2CSMBus.Interop.PawnIO
{
    public enum PawnIOSMBusIdentifier { i801, PIIX4, NCT6793 }

    public sealed class SMBusPawnIO : SMBusInterface
    {
        private const long READ = 1, WRITE = 0, BYTE_DATA = 2;
        private readonly IPawnIOModule module;

        public SMBusPawnIO(IPawnIOModule module) { this.module = module; }

        public override int ReadByteData(byte address, byte command) { return Transfer(address, READ, command, 0); }
        public override int WriteByteData(byte address, byte command, byte value) { return Transfer(address, WRITE, command, value); }

        private int Transfer(byte address, long readWrite, byte command, byte value)
        {
            long[] input = { address, readWrite, command, BYTE_DATA, value };
            long[] output = new long[1];
            uint returned;
            int hr = module.Execute("ioctl_smbus_xfer", input, (uint)input.Length, output, (uint)output.Length, out returned);
            if (hr != 0) return -1;
            return readWrite == READ ? (int)(output[0] & 0xFF) : 0;
        }
    }
}
