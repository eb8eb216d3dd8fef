// Stand-in for LibreHardwareMonitorLib's Computer: just the hardware group switches that the
// monitor host drives. Each set is written on standard output, so a run shows what the host did.
using System;

namespace LibreHardwareMonitor.Hardware
{
    public class Computer
    {
        private bool motherboard = true, memory = true, storage = true, controller = true, network = true;

        public bool IsMotherboardEnabled { get { return motherboard; } set { motherboard = Set("IsMotherboardEnabled", value); } }
        public bool IsMemoryEnabled { get { return memory; } set { memory = Set("IsMemoryEnabled", value); } }
        public bool IsStorageEnabled { get { return storage; } set { storage = Set("IsStorageEnabled", value); } }
        public bool IsControllerEnabled { get { return controller; } set { controller = Set("IsControllerEnabled", value); } }
        public bool IsNetworkEnabled { get { return network; } set { network = Set("IsNetworkEnabled", value); } }

        private static bool Set(string name, bool value)
        {
            Console.WriteLine(name + "=" + value);
            return value;
        }
    }
}
