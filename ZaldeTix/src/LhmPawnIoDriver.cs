/*
 * Picks an embedded SMBus module resource from the LibreHardwareMonitor assembly by controller id,
 * loads it through PawnIo's LoadModuleFromResource found by reflection, and wraps the result so
 * callers can run named module functions. The driver keeps no state of its own, so Load and IsOpen
 * always report success.
 */
using System.Reflection;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;
using RAMSPDToolkit.I2CSMBus.Interop.PawnIO;
using RAMSPDToolkit.Windows.Driver.Interfaces;

namespace ZaldeTix
{
	/// <summary>
	/// Adapts LHM's PawnIO into the IPawnIOModule/IPawnIODriver shape RAMSPDToolkit's PawnIOI2C needs.
	/// </summary>
	internal sealed class LhmPawnIoDriver : IPawnIODriver
	{
		public bool IsOpen { get { return true; } }
		public bool Load() { return true; }
		public void Unload() { }

		public IPawnIOModule LoadModule(PawnIOSMBusIdentifier id)
		{
			string file = null;
			// Any id other than the three listed returns null without loading anything.
			switch (id)
			{
				case PawnIOSMBusIdentifier.i801: file = "SmbusI801.bin"; break;
				case PawnIOSMBusIdentifier.PIIX4: file = "SmbusPIIX4.bin"; break;
				case PawnIOSMBusIdentifier.NCT6793: file = "SmbusNCT6793.bin"; break;
				default: return null;
			}
			try
			{
				// The lookup includes non-public statics; a missing method or any exception from
				// Invoke yields null.
				MethodInfo load = typeof(PawnIo).GetMethod("LoadModuleFromResource",
					BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
				if (load == null) return null;
				PawnIo p = (PawnIo)load.Invoke(null, new object[] { typeof(Computer).Assembly, "LibreHardwareMonitor.Resources.PawnIo." + file });
				// A module that comes back but is not loaded is reported as null, not wrapped.
				return p != null && p.IsLoaded ? new Module(p) : null;
			}
			catch { return null; }
		}

		private sealed class Module : IPawnIOModule
		{
			private readonly PawnIo _p;
			public Module(PawnIo p) { _p = p; }
			public int Execute(string name, long[] inBuf, uint inSize, long[] outBuf, uint outSize, out uint returnSize)
			{
				// Forwards the call unchanged and narrows the ExecuteHr result to int.
				return (int)_p.ExecuteHr(name, inBuf, inSize, outBuf, outSize, out returnSize);
			}
		}
	}
}
