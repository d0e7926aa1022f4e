/*
 * Collects battery telemetry from the platform services and turns it into
 * CommodityDataCommonFormat records. CollectData calls GetBatteryInformation, which enumerates
 * batteries and builds one BatteryDataEx per battery through CreateBatteryDataEx; a battery whose
 * build fails is logged and skipped. Each property read is wrapped so that a failing getter leaves
 * only that field unset instead of losing the battery. Manufacturer, name, chemistry and EPPID are
 * looked up in SMBIOS first, keyed by serial number, with the battery's own getters as fallback.
 * The platform services sit behind a Lazy, so they are first created during collection, not at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Google.Protobuf.WellKnownTypes;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Metadata;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.TelemetryData;

namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// Battery Data Retreival
    /// </summary>
    public class BatteryDataRetriever : IBatteryDataRetriever
    {
        private readonly IDtpLog? _log;
        /// <summary>
        /// Value is first read in GetBatteryInformation; any exception from creating the services
        /// there is caught by that method's handler.
        /// </summary>
        private readonly Lazy<ICommonPlatformServices> _cps;

        /// <summary>
        /// Translates the SDK location enum into the telemetry location enum; any location missing
        /// from this map, such as Unknown, is stored as the telemetry Unknown value.
        /// </summary>
        private readonly IReadOnlyDictionary<BatteryLocation, BatteryDeviceInfo.Types.BatteryLocation> _batteryGetLocation = new Dictionary<BatteryLocation, BatteryDeviceInfo.Types.BatteryLocation>
        {
            { BatteryLocation.Primary, BatteryDeviceInfo.Types.BatteryLocation.Primary },
            { BatteryLocation.Secondary, BatteryDeviceInfo.Types.BatteryLocation.Secondary },
            { BatteryLocation.Tertiary, BatteryDeviceInfo.Types.BatteryLocation.Tertiary },
            { BatteryLocation.Quaternary, BatteryDeviceInfo.Types.BatteryLocation.Quaternary },
            { BatteryLocation.Battery1, BatteryDeviceInfo.Types.BatteryLocation.Battery1 },
            { BatteryLocation.Battery2, BatteryDeviceInfo.Types.BatteryLocation.Battery2 },
            { BatteryLocation.Battery3, BatteryDeviceInfo.Types.BatteryLocation.Battery3 },
            { BatteryLocation.Battery4, BatteryDeviceInfo.Types.BatteryLocation.Battery4 },
        };

        /// <summary>
        /// Keys must match the string from GetStatus exactly, since the dictionary uses the default
        /// case-sensitive comparer; any unmatched status, including one left unread because
        /// GetStatus threw, is stored as the enum's default value.
        /// </summary>
        private readonly IReadOnlyDictionary<string, BatteryDeviceInfo.Types.BatteryStatus> _batteryStatus = new Dictionary<string, BatteryDeviceInfo.Types.BatteryStatus>
        {
            { "OK", BatteryDeviceInfo.Types.BatteryStatus.Ok },
            { "Error", BatteryDeviceInfo.Types.BatteryStatus.Error },
            { "Degraded", BatteryDeviceInfo.Types.BatteryStatus.Degraded },
            { "Unknown", BatteryDeviceInfo.Types.BatteryStatus.Unknown },
            { "Predict Failure", BatteryDeviceInfo.Types.BatteryStatus.PredictFailure },
            { "Starting", BatteryDeviceInfo.Types.BatteryStatus.Starting },
            { "Stopping", BatteryDeviceInfo.Types.BatteryStatus.Stopping },
            { "Service", BatteryDeviceInfo.Types.BatteryStatus.Service },
            { "Stressed", BatteryDeviceInfo.Types.BatteryStatus.Stressed },
            { "NonRecover", BatteryDeviceInfo.Types.BatteryStatus.Nonrecover },
            { "No Contact", BatteryDeviceInfo.Types.BatteryStatus.Nocontact },
            { "Lost Comm", BatteryDeviceInfo.Types.BatteryStatus.Lostcomm },
        };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="log"></param>
        /// <param name="cps"></param>
        public BatteryDataRetriever(IDtpLog log, Lazy<ICommonPlatformServices> cps)
        {
            _cps = cps;
            _log = log;
        }

        /// <summary>
        /// Get Battery Itemid
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        private ItemId GetBatteryItemId(IBattery b)
        {
            // Uses the location name when known, otherwise the instance id: location Primary gives
            // "Battery_Primary", while an Unknown location with instance id 2 gives "Battery_2".
            return new ItemId(b.BatteryLocation != BatteryLocation.Unknown ? $"Battery_{b.BatteryLocation}" : $"Battery_{b.BatteryInstanceId}");
        }

        /// <summary>
        /// Returns the primary result when it is non-blank; if primary returns null or whitespace
        /// or throws, the alternative's result is returned as is, even if blank, and null only if
        /// the alternative also throws. Both failures are logged at debug level only.
        /// </summary>
        private string? Invoke(Func<string?> primary, Func<string?> alternative)
        {
            try
            {
                string? value = primary();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch (Exception ex)
            {
                _log?.Debug($"Invoke for primary approach failed: {ex.Message}");
            }
            try
            {
                return alternative();
            }
            catch (Exception ex)
            {
                _log?.Debug($"Invoke: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Runs the getter for its assignment side effect and swallows any exception after logging
        /// the given name, so the target keeps whatever value it had before the call.
        /// </summary>
        private void TryGet(Action getter, string name)
        {
            try
            {
                getter();
            }
            catch (Exception ex)
            {
                _log?.Error($"failed to retrieve value for '{name}'").Debug(ex.Message);
            }
        }

        private BatteryDataEx? CreateBatteryDataEx(IBattery battery)
        {
            try
            {
                // Stays null if the read fails; the SMBIOS lookups below then fall back to serial
                // 0.
                int? serialNumber = null;
                TryGet(() => serialNumber = battery.GetSerialNumber(), nameof(battery.GetSerialNumber));
                string battStatus = string.Empty;
                TryGet(() => battStatus = battery.GetStatus(), nameof(battery.GetStatus));

                BatteryDeviceInfo info = new BatteryDeviceInfo()
                {
                    LocationInText = battery.BatteryLocation.ToString(),
                    Location = _batteryGetLocation.TryGetValue(battery.BatteryLocation, out var batteryInfoLocation) ? batteryInfoLocation : BatteryDeviceInfo.Types.BatteryLocation.Unknown,
                    SerialNumber = serialNumber,
                    Status =_batteryStatus.TryGetValue(battStatus, out var status)? status : default,
                    Description = $"Battery",
                };
                // Capability is a collection, so it is filled after the initializer rather than
                // assigned in it.
                info.Capability.Add("Battery");

                // Each reading has its own TryGet so that one unsupported query leaves its field
                // unset while the rest are still gathered.
                TryGet(() => info.FullChargeCapacityInmAh = battery.GetFullChargeCapacity(CapacityUnits.MilliampHour), "GetFullChargeCapacity with Mah");
                TryGet(() => info.FullChargeCapacityInmWh = battery.GetFullChargeCapacity(CapacityUnits.MilliwattHour), "GetFullChargeCapacity with Mwh");
                TryGet(() => info.DesignCapacityInmAh = battery.GetDesignCapacity(CapacityUnits.MilliampHour), "GetDesignCapacity with Mah");
                TryGet(() => info.DesignCapacityInmWh = battery.GetDesignCapacity(CapacityUnits.MilliwattHour), "GetDesignCapacity with Mwh");
                TryGet(() => info.DesignVoltageInmV = battery.GetDesignVoltage(), nameof(battery.GetDesignVoltage));
                TryGet(() => info.BattmanCapability = battery.GetBattman3Capability(), nameof(battery.GetBattman3Capability));
                // Timestamp.FromDateTime accepts only DateTime values of UTC kind, so the value is
                // passed through ToUniversalTime first.
                TryGet(() => info.ManufactureDate = Timestamp.FromDateTime(battery.GetManufactureDate().ToLocalTime().ToUniversalTime()), nameof(battery.GetManufactureDate));
                TryGet(() => info.SpecificationInfo = battery.GetSpecificationInfo(), nameof(battery.GetSpecificationInfo));
                TryGet(() => info.Revision = battery.GetRevision(), nameof(battery.GetRevision));
                TryGet(() => info.Version = battery.GetVersion(), nameof(battery.GetVersion));
                // The raw reading is divided by 10 before being stored as Kelvin, so 2980 is
                // stored as 298.
                TryGet(() => info.TemperatureInKelvin = battery.GetTemperature()/10, nameof(battery.GetTemperature));
                TryGet(() => info.ManufacturerAccessCode = battery.GetManufacturerAccess(), nameof(battery.GetManufacturerAccess));
                TryGet(() => info.VoltageInmV = battery.GetVoltage(), nameof(battery.GetVoltage));
                // Only the magnitude is kept: a reading of -1500 is stored as 1500.
                TryGet(() => info.CurrentInmA = Math.Abs(battery.GetCurrent()), nameof(battery.GetCurrent));
                TryGet(() => info.CurrentChargePercentage = battery.GetRelativeStateOfCharge(), nameof(battery.GetRelativeStateOfCharge));
                TryGet(() => info.CycleCount = battery.GetCycleCount(), nameof(battery.GetCycleCount));
                TryGet(() => info.RemainingCapacityInmAh = battery.GetRemainingCapacity(CapacityUnits.MilliampHour), "GetRemainingCapacity with Mah");
                TryGet(() => info.RemainingCapacityInmWh = battery.GetRemainingCapacity(CapacityUnits.MilliwattHour), "GetRemainingCapacity with Mwh");
                TryGet(() => info.FullChargeCapacityInmAh = battery.GetFullChargeCapacity(CapacityUnits.MilliampHour), "GetFullChargeCapacity with Mah");
                TryGet(() => info.FullChargeCapacityInmWh = battery.GetFullChargeCapacity(CapacityUnits.MilliwattHour), "GetFullChargeCapacity with Mwh");
                // Must follow the ManufacturerAccessCode read. Both bits of 0x1800 are tested
                // first, so 0x1808 gives ChargeDisable even though bit 0x08 is also set. 0x0008
                // gives BoundedCharging. 0x1000, which has only one of the two bits, gives
                // StandardCharging. A code left null by a failed read gives Unknown.
                info.ChargingMode = info.ManufacturerAccessCode is not null
                                    ?(((((info.ManufacturerAccessCode & 0x1800) == 0x1800) ? BatteryDeviceInfo.Types.ChargingModes.ChargeDisable
                                    : (((info.ManufacturerAccessCode & 0x08) == 0x08) ? BatteryDeviceInfo.Types.ChargingModes.BoundedCharging
                                    : BatteryDeviceInfo.Types.ChargingModes.StandardCharging))))
                                    : BatteryDeviceInfo.Types.ChargingModes.Unknown;
                TryGet(() => info.ChargeRateInmW = battery.GetChargeRateInmW(), nameof(battery.GetChargeRateInmW));
                TryGet(() => info.DischargeRateInmW = battery.GetDischargeRateInmW(), nameof(battery.GetDischargeRateInmW));
                // When SmBiosInstance is null, the primary lambda returns null and Invoke falls
                // through to the battery's own getter.
                info.Manufacturer = Invoke(() => _cps.Value.SmBiosInstance?.GetBatteryManufacturer(serialNumber ?? 0), () => battery.GetManufacturerName());
                info.Name = Invoke(() => _cps.Value.SmBiosInstance?.GetBatteryDeviceName(serialNumber ?? 0), () => battery.GetDeviceName());
                info.Chemistry = Invoke(() => _cps.Value.SmBiosInstance?.GetBatteryChemistry(serialNumber ?? 0), () => battery.GetDeviceChemistry());
                info.Eppid = Invoke(() => _cps.Value.SmBiosInstance?.GetBatteryEppid(serialNumber ?? 0), () => battery.GetEppid());
                // CollectionTime is stamped after all reads, so it marks when collection for this
                // battery ended.
                return new BatteryDataEx()
                {
                    ItemId = GetBatteryItemId(battery),
                    CollectionTime = DateTimeOffset.UtcNow,
                    Info = info
                };
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside TryGet and Invoke, for example from the
                // initializer or the ItemId build; the whole battery is then dropped.
                _log?.Error(BatteryDiagnostic.CollectErrorMessage).Debug(ex, $"CreateBatteryDataEx: An exception occurred while collecting Info");
                return null;
            }
        }
        /// <summary>
        /// Get Battery Information
        /// </summary>
        /// <returns></returns>
        private List<BatteryDataEx>? GetBatteryInformation()
        {
            try
            {
                List<BatteryDataEx> batteryDataExList = new List<BatteryDataEx>();

                // First access to the Lazy value, which creates the platform services if this is
                // the first use.
                var list = _cps.Value.EnumerateBatteries();
                if (list == null)
                {
                    // A null enumeration is passed up as null, and CollectData treats that the
                    // same as no batteries.
                    return null;
                }
                foreach (IBattery battery in list)
                {
                    BatteryDataEx? data = CreateBatteryDataEx(battery);
                    // A null here means CreateBatteryDataEx already logged the failure; the loop
                    // moves on so that one bad battery does not hide the others.
                    if (data == null)
                    {
                        _log?.Error(BatteryDiagnostic.CollectErrorMessage).Debug($"GetBatteryInformation: Fail to get battery data, skip to next.");
                        continue;
                    }
                    batteryDataExList.Add(data);
                }

                // The list can be empty if every battery failed or none were enumerated.
                return batteryDataExList;
            }
            catch (Exception ex)
            {
                _log?.Error(BatteryDiagnostic.CollectErrorMessage).Debug(ex, $"GetBatteryInformation: An exception occurred.");
                return null;
            }

        }

        /// <summary>
        /// Battery telemetry data collection interface
        /// </summary>
        /// <returns> return telemetry data as a format containes information of torritix.galvevex.oem.common.battery </returns>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked only once, before collection starts. The resulting
                // OperationCanceledException is caught below, so callers receive an empty list
                // instead of an exception.
                cancellationToken.ThrowIfCancellationRequested();

                var result = GetBatteryInformation();

                // A null result and an empty result both produce the same empty list.
                if (result == null || result.Count == 0)
                {
                    return new List<CommodityDataCommonFormat>();
                }

                var commodityList = new List<CommodityDataCommonFormat>(result.Count);

                foreach (var item in result)
                {
                    // A fresh diagnostic result is created for each battery, and only its Metadata
                    // is used.
                    BatteryDiagnosticResult diagResult = new BatteryDiagnosticResult();

                    // Each record carries the battery's Info payload, with the item id string as
                    // its identifier.
                    CommodityDataCommonFormat data = CommodityDataCommonFormat.GetCommonType(diagResult.Metadata, item.Info,
                        item.ItemId.ToString(), true, CommodityType.Unknown);

                    commodityList.Add(data);
                }

                return commodityList;
            }
            catch (Exception ex)
            {
                _log?.Error(BatteryDiagnostic.CollectErrorMessage).Debug(ex, $"CollectData");
                // Any failure during conversion discards every record built so far and returns an
                // empty list.
                return new List<CommodityDataCommonFormat>();
            }
        }
    }
}
