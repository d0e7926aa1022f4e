/*
 * Mirrors the battery driver's information levels; WinBatteryApi asks for the unique ID and for
 * BATTERY_INFORMATION.
 */
namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// The level of information asked for in BATTERY_QUERY_INFORMATION.
    /// </summary>
    /// <see href="https://learn.microsoft.com/en-us/windows/win32/power/battery-query-information-str"/>
    public enum BATTERY_QUERY_INFORMATION_LEVEL
    {
        BatteryInformation = 0,
        BatteryGranularityInformation = 1,
        BatteryTemperature = 2,
        BatteryEstimatedTime = 3,
        BatteryDeviceName = 4,
        BatteryManufactureDate = 5,
        BatteryManufactureName = 6,
        BatteryUniqueID = 7
    }
}
