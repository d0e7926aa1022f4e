/*
 * Holds a read-only snapshot of one battery. It keeps the ID string and three counters, all copied
 * once in the internal constructor from a BATTERY_INFORMATION structure that WinBatteryApi fills
 * from the battery driver. The properties have no setters, so the values never change after
 * construction.
 */
namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// This class holds the battery information.
    /// </summary>
    public class WinBattery
    {
        public string BatteryUniqueID
        {
            get;
        }

        /// <summary>
        /// Battery Designed capacity in mWh
        /// </summary>
        public int DesignCapacity
        {
            get;
        }

        /// <summary>
        /// Battery Full charged capacity in mWh
        /// </summary>
        public int FullChargedCapacity
        {
            get;
        }

        /// <summary>
        /// Battery charge/discharge cycle count
        /// </summary>
        public int CycleCount
        {
            get;
        }

        /// <summary>
        /// The constructor.
        /// </summary>
        internal WinBattery(string batteryId, BATTERY_INFORMATION batteryInformation)
        {
            // The ID comes from a separate driver query; it is not part of the BATTERY_INFORMATION
            // structure.
            this.BatteryUniqueID = batteryId;
            this.DesignCapacity = batteryInformation.DesignedCapacity;
            this.FullChargedCapacity = batteryInformation.FullChargedCapacity;
            this.CycleCount = batteryInformation.CycleCount;
        }
    }
}
