// Stand-in for LibreHardwareMonitor's PawnIO driver and the machine's SMBus with its DIMMs.
// The driver counts as installed when PAWNIO_SPD_DIR names a folder; the machine has an Intel
// SMBus whose SPD5118 hubs sit at 0x50+N, each with the 1024 bytes of dimmN.bin in that folder.
using System;
using System.IO;
using System.Reflection;

namespace LibreHardwareMonitor.PawnIo
{
    public class PawnIo
    {
        private const int I2C_SMBUS_READ = 1, I2C_SMBUS_BYTE_DATA = 2, MR11 = 11;
        private readonly byte[] pages = new byte[8];

        public static bool IsInstalled
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("PAWNIO_SPD_DIR");
                return !string.IsNullOrEmpty(dir) && Directory.Exists(dir);
            }
        }

        public bool IsLoaded { get; private set; }

        public static PawnIo LoadModuleFromResource(Assembly assembly, string resourceName)
        {
            return new PawnIo { IsLoaded = IsInstalled && resourceName.EndsWith("SmbusI801.bin", StringComparison.Ordinal) };
        }

        // ioctl_smbus_xfer: in = { address, read/write, command, transaction size, data };
        // out[0] = the byte read. A non-zero result is an error.
        public int ExecuteHr(string name, long[] inBuffer, uint inSize, long[] outBuffer, uint outSize, out uint returnSize)
        {
            returnSize = 0;
            if (!IsLoaded || name != "ioctl_smbus_xfer" || inSize < 5 || inBuffer[3] != I2C_SMBUS_BYTE_DATA) return -1;
            int slot = (int)inBuffer[0] - 0x50;
            string file = slot >= 0 && slot < 8 ? Path.Combine(Environment.GetEnvironmentVariable("PAWNIO_SPD_DIR"), "dimm" + slot + ".bin") : null;
            if (file == null || !File.Exists(file)) return unchecked((int)0x80070002);
            int command = (int)inBuffer[2];
            if (inBuffer[1] != I2C_SMBUS_READ)
            {
                if (command != MR11) return -1;
                pages[slot] = (byte)(inBuffer[4] & 7);
                return 0;
            }
            if (outSize < 1) return -1;
            // MR0/MR1 give the SPD5118 device type; 0x80|offset reads the selected 128-byte page.
            int value = command == 0 ? 0x51 : command == 1 ? 0x18 : command == MR11 ? pages[slot] : 0;
            if ((command & 0x80) != 0)
            {
                int at = pages[slot] * 128 + (command & 0x7F);
                byte[] spd = File.ReadAllBytes(file);
                value = at < spd.Length ? spd[at] : 0xFF;
            }
            outBuffer[0] = value;
            returnSize = 1;
            return 0;
        }
    }
}
