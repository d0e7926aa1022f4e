/*
 * Stands in for the Windows battery stack on the SC8180XP path: loads the C stand-in
 * (native/winbattery.c, built with the project) for setupapi.dll and kernel32.dll, and lays the
 * input's batteries into it and into WMI as Win32_Battery instances.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Torritix.GalveVex.Plugins.CommonPlatformServices;

namespace Stubs.Windows
{
    public static class BatteryStack
    {
        private const string Library = "winbattery";

        static BatteryStack()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) => name is "setupapi.dll" or "kernel32.dll"
                ? NativeLibrary.Load(Library, typeof(BatteryStack).Assembly, null)
                : IntPtr.Zero;
        }

        [DllImport(Library)]
        private static extern int wb_add_battery([MarshalAs(UnmanagedType.LPWStr)] string uniqueId, int designedCapacity, int fullChargedCapacity, int cycleCount);

        [DllImport(Library)]
        private static extern void wb_clear();

        [DllImport(Library)]
        private static extern int wb_open_handles();

        /// <summary>
        /// The device information sets and battery handles opened since the last Load and not yet closed.
        /// </summary>
        public static int OpenHandles => wb_open_handles();

        /// <summary>
        /// Replaces the batteries with those of the input that have a unique id: the driver reports
        /// capacities in mWh (mAh x design voltage), WMI the charge as EstimatedChargeRemaining.
        /// </summary>
        public static void Load(IEnumerable<BatteryInput> batteries)
        {
            wb_clear();
            ManagementObject.Clear();
            foreach (BatteryInput b in batteries.Where(b => b.UniqueId != null))
            {
                if (wb_add_battery(b.UniqueId!, b.MilliwattHours(b.DesignCapacity) ?? 0, b.MilliwattHours(b.FullChargeCapacity) ?? 0, b.CycleCount ?? 0) < 0)
                {
                    throw new InvalidOperationException("The battery stack stand-in holds no more batteries.");
                }
                var properties = new Dictionary<string, object?> { ["DeviceID"] = b.UniqueId };
                if (b.RelativeStateOfCharge is int charge)
                {
                    properties["EstimatedChargeRemaining"] = (ushort)charge;
                }
                ManagementObject.Add(@"ROOT\CIMV2", "Win32_Battery", new ManagementObject(properties));
            }
        }
    }
}
