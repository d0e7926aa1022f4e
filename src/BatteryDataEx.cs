using System;
using Torritix.GalveVex.TelemetryData;
using Torritix.GalveVex.Sdk.Common.Identifiers;

namespace Torritix.GalveVex.Plugins
{
    public class BatteryDataEx
    {
        /// <summary>
        /// BatteryId
        /// </summary>
        public ItemId? ItemId { get; init; }

        /// <summary>
        /// Collection Time
        /// </summary>
        public DateTimeOffset CollectionTime { get; init; }

        /// <summary>
        /// Battery Information
        /// </summary>
        public BatteryDeviceInfo? Info { get; init; }
    }
}
