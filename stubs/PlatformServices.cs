/*
 * Stands in for the Common Platform Services plug-in (CPS): its batteries and its SMBIOS table come
 * from an input (a machine's system manufacturer, CPU part number and batteries). A battery value
 * that the input leaves out makes its getter throw NotImplementedException, as the CPS does for a
 * value the battery can't give.
 */
using System.Runtime.CompilerServices;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices
{
    public class PlatformInput
    {
        public string? SystemManufacturer { get; set; }
        public string? CpuPartNumber { get; set; }
        public List<BatteryInput> Batteries { get; set; } = [];
    }

    /// <summary>
    /// One battery's values: capacities in mAh, voltages in mV, current in mA, rates in mW,
    /// temperature in tenths of a kelvin.
    /// </summary>
    public class BatteryInput
    {
        public BatteryLocation Location { get; set; }
        public string InstanceId { get; set; } = string.Empty;
        /// <summary>The battery driver's unique id, on the SC8180XP path.</summary>
        public string? UniqueId { get; set; }
        public int? SerialNumber { get; set; }
        public string? Status { get; set; }
        public int? DesignCapacity { get; set; }
        public int? FullChargeCapacity { get; set; }
        public int? RemainingCapacity { get; set; }
        public int? DesignVoltage { get; set; }
        public bool? Battman3Capability { get; set; }
        public DateTime? ManufactureDate { get; set; }
        public int? SpecificationInfo { get; set; }
        public string? Revision { get; set; }
        public string? Version { get; set; }
        public int? Temperature { get; set; }
        public uint? ManufacturerAccess { get; set; }
        public int? Voltage { get; set; }
        public int? Current { get; set; }
        public int? RelativeStateOfCharge { get; set; }
        public int? CycleCount { get; set; }
        public int? ChargeRate { get; set; }
        public int? DischargeRate { get; set; }
        public string? ManufacturerName { get; set; }
        public string? DeviceName { get; set; }
        public string? Chemistry { get; set; }
        public string? Eppid { get; set; }
        /// <summary>The strings SMBIOS holds for this battery, found by its serial number.</summary>
        public SmBiosBattery? SmBios { get; set; }

        /// <summary>
        /// mWh from mAh and the design voltage in mV; null where either is missing.
        /// </summary>
        public int? MilliwattHours(int? milliampHours) => milliampHours * DesignVoltage / 1000;
    }

    public class SimulatedBattery(BatteryInput input) : IBattery
    {
        private static T Value<T>(T? value, [CallerMemberName] string name = "") where T : struct
            => value ?? throw new NotImplementedException($"{name} is not available");

        private static string Value(string? value, [CallerMemberName] string name = "")
            => value ?? throw new NotImplementedException($"{name} is not available");

        private int Capacity(int? milliampHours, CapacityUnits units, [CallerMemberName] string name = "")
            => Value(units == CapacityUnits.MilliampHour ? milliampHours : input.MilliwattHours(milliampHours), name);

        public BatteryLocation BatteryLocation => input.Location;
        public string BatteryInstanceId => input.InstanceId;
        public int GetSerialNumber() => Value(input.SerialNumber);
        public string GetStatus() => Value(input.Status);
        public int GetFullChargeCapacity(CapacityUnits units = CapacityUnits.MilliampHour) => Capacity(input.FullChargeCapacity, units);
        public int GetDesignCapacity(CapacityUnits units = CapacityUnits.MilliampHour) => Capacity(input.DesignCapacity, units);
        public int GetRemainingCapacity(CapacityUnits units = CapacityUnits.MilliampHour) => Capacity(input.RemainingCapacity, units);
        public int GetDesignVoltage() => Value(input.DesignVoltage);
        public bool GetBattman3Capability() => Value(input.Battman3Capability);
        public DateTime GetManufactureDate() => Value(input.ManufactureDate);
        public int GetSpecificationInfo() => Value(input.SpecificationInfo);
        public string GetRevision() => Value(input.Revision);
        public string GetVersion() => Value(input.Version);
        public int GetTemperature() => Value(input.Temperature);
        public uint GetManufacturerAccess() => Value(input.ManufacturerAccess);
        public int GetVoltage() => Value(input.Voltage);
        public int GetCurrent() => Value(input.Current);
        public int GetRelativeStateOfCharge() => Value(input.RelativeStateOfCharge);
        public int GetCycleCount() => Value(input.CycleCount);
        public int GetChargeRateInmW() => Value(input.ChargeRate);
        public int GetDischargeRateInmW() => Value(input.DischargeRate);
        public string GetManufacturerName() => Value(input.ManufacturerName);
        public string GetDeviceName() => Value(input.DeviceName);
        public string GetDeviceChemistry() => Value(input.Chemistry);
        public string GetEppid() => Value(input.Eppid);
    }

    public class PlatformServices(PlatformInput input) : ICommonPlatformServices
    {
        private readonly List<IBattery> _batteries = input.Batteries.Select(b => (IBattery)new SimulatedBattery(b)).ToList();

        /// <summary>
        /// SMBIOS with a system structure (manufacturer string at 0x04) and a processor structure
        /// (part number string at 0x22), and the batteries' strings by serial number.
        /// </summary>
        public SmBios? SmBiosInstance { get; } = new(
            [StringStructure(SupportedStructureTypes.SystemInformation, 0x04, input.SystemManufacturer),
             StringStructure(SupportedStructureTypes.Processor, 0x22, input.CpuPartNumber)],
            input.Batteries.Where(b => b.SerialNumber.HasValue && b.SmBios != null)
                           .ToDictionary(b => b.SerialNumber!.Value, b => b.SmBios!));

        private static SmBiosStructure StringStructure(SupportedStructureTypes type, int offset, string? value)
        {
            var formatted = new byte[offset + 1];
            formatted[0] = (byte)type;
            formatted[1] = (byte)formatted.Length;
            formatted[offset] = (byte)(value == null ? 0 : 1);
            return new SmBiosStructure(formatted, value == null ? [] : [value]);
        }

        public List<IBattery> EnumerateBatteries() => _batteries;

        public List<IBattery> EnumerateBatteries(SupportedDataRetrievalInterface retrievalInterface) => _batteries;
    }
}
