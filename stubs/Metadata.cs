/*
 * Stands in for the agent SDK's diagnostic metadata, arguments, results and common data format,
 * and the diagnostic wrapper's test list entry.
 */
using Google.Protobuf;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Sdk.Metadata;

namespace Torritix.GalveVex.Metadata
{
    public static class BatteryDiagnosticInfo
    {
        public static readonly Guid Guid = new("5a2f4b8e-0c1d-4e6f-9a7b-3c8d2e1f0a94");
    }

    public class SubTestParameter
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    public class SubTestInfo
    {
        public string Key { get; set; } = string.Empty;
        public List<SubTestParameter>? Parameters { get; set; }
    }
}

namespace Torritix.GalveVex.Diagnostics.Metadata
{
    using Torritix.GalveVex.Plugins.UIEngine;

    public class BatteryDiagnosticArguments
    {
        public uiEngineServerInterfaces? UiEngineInterfaceProxy { get; set; }
        public List<SubTestInfo>? SubTests { get; set; }
        public DiagConsumerEnum DiagConsumer { get; set; }
        public uint Iterations { get; set; } = 1;
    }
}

namespace Torritix.GalveVex.DiagnosticResults
{
    public enum BatteryDiagnosticType
    {
        BATTERY_HEALTH
    }

    public class DiagnosticResult
    {
        public uint Iteration { get; set; }
        public uint TotalIterations { get; set; }
        public string ResultString { get; set; } = string.Empty;
        public ResultType Result { get; set; }
    }

    public class BatteryDiagnosticResult
    {
        public ResultMetadata Metadata { get; } = new(BatteryDiagnosticInfo.Guid, nameof(BatteryDiagnosticResult));
        public BatteryDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; } = new();
        public bool? PercentChargeGTZero { get; set; }
        public bool PercentChargeGTZeroRun { get; set; }
        public string? PercentChargeGTZeroResultString { get; set; }
        public bool GoodPercentHealth { get; set; }
        public bool GoodPercentHealthRun { get; set; }
        public string? GoodPercentHealthResultString { get; set; }
        public string? GoodChargeRateResultString { get; set; }
    }
}

namespace Torritix.GalveVex.Common
{
    public enum CommodityType
    {
        Unknown
    }

    /// <summary>
    /// One collected record: the data message, the item it describes and the diagnostic it belongs to.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        public required ResultMetadata Metadata { get; init; }
        public IMessage? Data { get; init; }
        public required string ItemId { get; init; }
        public bool IsValid { get; init; }
        public CommodityType CommodityType { get; init; }

        public static CommodityDataCommonFormat GetCommonType(ResultMetadata metadata, IMessage? data, string itemId, bool isValid, CommodityType commodityType)
            => new() { Metadata = metadata, Data = data, ItemId = itemId, IsValid = isValid, CommodityType = commodityType };
    }
}

namespace Torritix.Common.DiagWrapper
{
    public static class Helper
    {
        public record DIAGNOSTIC_INFO(string DiagName, string DiagCode, int Order, string REKey, bool Enabled, string DiagTestKey);
    }
}
