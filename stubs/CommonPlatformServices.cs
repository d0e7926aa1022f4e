/*
 * Stands in for the interfaces and SMBIOS utilities of the Common Platform Services plug-in (CPS),
 * which the agent hands to the battery plug-in: batteries, and the SMBIOS table with its structures
 * and strings.
 */
namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces
{
    using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;

    public enum BatteryLocation
    {
        Unknown,
        NA,
        Primary,
        Secondary,
        Tertiary,
        Quaternary,
        Battery1,
        Battery2,
        Battery3,
        Battery4
    }

    public enum CapacityUnits
    {
        MilliampHour,
        MilliwattHour
    }

    public enum SupportedDataRetrievalInterface
    {
        WMI
    }

    /// <summary>
    /// One battery; a getter throws NotImplementedException where the battery can't give its value.
    /// </summary>
    public interface IBattery
    {
        BatteryLocation BatteryLocation { get; }
        string BatteryInstanceId { get; }
        int GetSerialNumber();
        string GetStatus();
        int GetFullChargeCapacity(CapacityUnits units = CapacityUnits.MilliampHour);
        int GetDesignCapacity(CapacityUnits units = CapacityUnits.MilliampHour);
        int GetRemainingCapacity(CapacityUnits units = CapacityUnits.MilliampHour);
        int GetDesignVoltage();
        bool GetBattman3Capability();
        DateTime GetManufactureDate();
        int GetSpecificationInfo();
        string GetRevision();
        string GetVersion();
        /// <summary>In tenths of a kelvin.</summary>
        int GetTemperature();
        uint GetManufacturerAccess();
        int GetVoltage();
        int GetCurrent();
        int GetRelativeStateOfCharge();
        int GetCycleCount();
        int GetChargeRateInmW();
        int GetDischargeRateInmW();
        string GetManufacturerName();
        string GetDeviceName();
        string GetDeviceChemistry();
        string GetEppid();
    }

    public interface ICommonPlatformServices
    {
        SmBios? SmBiosInstance { get; }
        List<IBattery> EnumerateBatteries();
        List<IBattery> EnumerateBatteries(SupportedDataRetrievalInterface retrievalInterface);
    }
}

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{
    public enum SupportedStructureTypes : byte
    {
        SystemInformation = 1,
        Processor = 4
    }

    /// <summary>
    /// One SMBIOS structure: its formatted area (type byte at offset 0) and its string set, which a
    /// byte of the formatted area names by its 1-based number.
    /// </summary>
    public class SmBiosStructure(byte[] formatted, IReadOnlyList<string> strings)
    {
        public byte Type => formatted[0];
        public byte[] Formatted => formatted;
        public IReadOnlyList<string> Strings => strings;
    }

    /// <summary>
    /// The battery strings that SMBIOS holds for one battery, found by its serial number.
    /// </summary>
    public record SmBiosBattery(string? Manufacturer, string? DeviceName, string? Chemistry, string? Eppid);

    public class SmBios(IReadOnlyList<SmBiosStructure> structures, IReadOnlyDictionary<int, SmBiosBattery> batteries)
    {
        public List<SmBiosStructure> GetStructsByType(SupportedStructureTypes type) => structures.Where(s => s.Type == (byte)type).ToList();

        /// <summary>
        /// Reads a little-endian field of the given length; a string is read as its string number
        /// (0: none).
        /// </summary>
        public T? GetValueByOffset<T>(SmBiosStructure structure, int offset, int length)
        {
            ulong raw = 0;
            for (int i = length - 1; i >= 0; i--)
            {
                raw = (raw << 8) | structure.Formatted[offset + i];
            }
            if (typeof(T) == typeof(string))
            {
                return raw == 0 ? default : (T)(object)structure.Strings[(int)raw - 1];
            }
            return (T)Convert.ChangeType(raw, typeof(T));
        }

        public string? GetBatteryManufacturer(int serialNumber) => batteries.GetValueOrDefault(serialNumber)?.Manufacturer;
        public string? GetBatteryDeviceName(int serialNumber) => batteries.GetValueOrDefault(serialNumber)?.DeviceName;
        public string? GetBatteryChemistry(int serialNumber) => batteries.GetValueOrDefault(serialNumber)?.Chemistry;
        public string? GetBatteryEppid(int serialNumber) => batteries.GetValueOrDefault(serialNumber)?.Eppid;
    }
}
