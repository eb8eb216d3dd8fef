// Stand-in for RAMSPDToolkit: the driver side. The program hands in its own PawnIO driver; buses
// come from the modules that driver loads.
namespace RAMSPDToolkit.Windows.Driver.Interfaces
{
    using RAMSPDToolkit.I2CSMBus.Interop.PawnIO;

    public interface IPawnIOModule
    {
        int Execute(string name, long[] inBuffer, uint inSize, long[] outBuffer, uint outSize, out uint returnSize);
    }

    public interface IPawnIODriver
    {
        bool IsOpen { get; }
        bool Load();
        void Unload();
        IPawnIOModule LoadModule(PawnIOSMBusIdentifier id);
    }
}

namespace RAMSPDToolkit.Windows.Driver
{
    using RAMSPDToolkit.Windows.Driver.Interfaces;

    public static class DriverManager
    {
        public static IPawnIODriver Driver { get; set; }

        public static bool LoadDriver()
        {
            return Driver != null && (Driver.IsOpen || Driver.Load());
        }
    }
}
