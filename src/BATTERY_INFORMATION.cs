/*
 * Mirrors the battery driver's BATTERY_INFORMATION record, which IOCTL_BATTERY_QUERY_INFORMATION
 * fills at the BatteryInformation level; capacities are in mWh.
 */
using System.Runtime.InteropServices;
namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// The structure holds the battery's capabilities, capacities and cycle count.
    /// </summary>
    /// <see href="https://learn.microsoft.com/en-us/windows/win32/power/battery-information-str"/>
    [StructLayout(LayoutKind.Sequential)]
    public struct BATTERY_INFORMATION
    {
        public uint Capabilities;
        public byte Technology;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] Chemistry;
        public int DesignedCapacity;
        public int FullChargedCapacity;
        public uint DefaultAlert1;
        public uint DefaultAlert2;
        public uint CriticalBias;
        public int CycleCount;
    }
}
