/*
 * Mirrors the battery driver's query record that IOCTL_BATTERY_QUERY_INFORMATION takes as input:
 * the tag from IOCTL_BATTERY_QUERY_TAG and the level of information asked for.
 */
using System.Runtime.InteropServices;
namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// The structure is used with the IOCTL_BATTERY_QUERY_INFORMATION control code.
    /// </summary>
    /// <see href="https://learn.microsoft.com/en-us/windows/win32/power/battery-query-information-str"/>
    [StructLayout(LayoutKind.Sequential)]
    public struct BATTERY_QUERY_INFORMATION
    {
        public uint BatteryTag;
        public BATTERY_QUERY_INFORMATION_LEVEL InformationLevel;
        public int AtRate;
    }
}
