// Stand-in for RAMSPDToolkit: detection of DDR5 SPD5118 hubs and paged reads of their SPD.
using System;
using RAMSPDToolkit.I2CSMBus;
using RAMSPDToolkit.SPD.Interop.Shared;

namespace RAMSPDToolkit.SPD.Interop.Shared
{
    public static class SPD5118
    {
        public const byte MR0_TYPE_MSB = 0, MR1_TYPE_LSB = 1, MR11_PAGE = 11, NVM = 0x80;
        public const int PAGE_SIZE = 128, MEMORY_TYPE_OFFSET = 2;
        public const byte TYPE_MSB = 0x51, TYPE_LSB = 0x18, DDR5_SDRAM = 0x12;
    }
}

namespace RAMSPDToolkit.SPD
{
    public class SPDDetector
    {
        public bool IsValid { get; private set; }
        public DDR5AccessorBase Accessor { get; private set; }

        public SPDDetector(SMBusInterface bus, byte address)
        {
            if (bus.ReadByteData(address, SPD5118.MR0_TYPE_MSB) != SPD5118.TYPE_MSB ||
                bus.ReadByteData(address, SPD5118.MR1_TYPE_LSB) != SPD5118.TYPE_LSB) return;
            DDR5AccessorBase accessor = new DDR5AccessorBase(bus, address);
            if (accessor.At(SPD5118.MEMORY_TYPE_OFFSET) != SPD5118.DDR5_SDRAM) return;
            Accessor = accessor;
            IsValid = true;
        }
    }

    public class DDR5AccessorBase
    {
        private readonly SMBusInterface bus;
        private readonly byte address;
        private int page = -1;

        public DDR5AccessorBase(SMBusInterface bus, byte address)
        {
            this.bus = bus;
            this.address = address;
        }

        public byte At(ushort offset)
        {
            int wanted = offset / SPD5118.PAGE_SIZE;
            if (wanted != page)
            {
                if (bus.WriteByteData(address, SPD5118.MR11_PAGE, (byte)wanted) < 0)
                    throw new InvalidOperationException("SPD page select failed at 0x" + address.ToString("x2"));
                page = wanted;
            }
            int value = bus.ReadByteData(address, (byte)(SPD5118.NVM | offset % SPD5118.PAGE_SIZE));
            if (value < 0) throw new InvalidOperationException("SPD read failed at 0x" + address.ToString("x2"));
            return (byte)value;
        }
    }
}
