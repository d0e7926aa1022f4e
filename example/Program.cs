/*
 * The host: builds the stand-ins from an input file, has the agent start the battery plug-in, and
 * prints what it gives: item ids, telemetry, and the battery diagnostic's progress
 * and results.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf;
using Stubs.Windows;
using Torritix.Client.Framework;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.Common;
using Torritix.GalveVex.Diagnostics.Metadata;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins;
using Torritix.GalveVex.Plugins.CommonPlatformServices;
using Torritix.GalveVex.Plugins.UIEngine;

// Exits with code 2 before any file is read unless exactly one argument, the input path, is given.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <input>.json");
    return 2;
}
// Case-insensitive names let JSON keys in any case fill the properties, and
// JsonStringEnumConverter lets enum values such as Consumer or a battery Location be written as
// member names.
var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
ExampleInput input = JsonSerializer.Deserialize<ExampleInput>(File.ReadAllText(args[0]), options)!;

BatteryStack.Load(input.Batteries);
var agent = new Agent();
// Register the platform services before Start, because IsTorritixPlatform finds
// ICommonPlatformServices through the agent's plug-in manager; without it, the SMBIOS lookup gives
// null and the check is false.
agent.Plugins.Register(new PlatformServices(input));
// Start builds the plug-in with the agent as its constructor argument, registers it and calls
// OnStart before returning it.
BatteryDiagnostic plugin = agent.Start<BatteryDiagnostic>();

Console.WriteLine($"Item ids: {string.Join(", ", plugin.GetItemIds(BatteryDiagnosticInfo.Guid))}");
foreach (var record in plugin.CollectData(CancellationToken.None))
{
    Console.WriteLine($"Telemetry {record.ItemId}: {JsonFormatter.Default.Format(record.Data)}");
}

var arguments = new BatteryDiagnosticArguments
{
    SubTests = input.SubTests,
    DiagConsumer = input.Consumer,
    Iterations = input.Iterations,
    UiEngineInterfaceProxy = input.UiEngine == null ? null : new UiEngine(input.UiEngine.Status, input.UiEngine.ErrorCodes),
};
// The type argument must match the Task<T> that the plug-in's [DiagnosticMethod] returns, or the
// cast in RunDiagnosticAsync throws; an empty ItemIds list (the default) selects every item.
var results = await plugin.RunDiagnosticAsync<List<DiagnosticsDatatypeItem<BatteryDiagnosticResult>>>(
    input.ItemIds, arguments, new ConsoleProgress(), CancellationToken.None);
foreach (var result in results)
{
    BatteryDiagnosticResult r = result.Data;
    Console.WriteLine($"Result {result.ItemId} (iteration {r.OverallResult.Iteration}/{r.OverallResult.TotalIterations}): {r.OverallResult.ResultString}");
    Console.WriteLine($"  Percent Charge: {r.PercentChargeGTZeroResultString}");
    Console.WriteLine($"  Percent Health: {r.GoodPercentHealthResultString}");
    // Only printed when the Charge Rate string is non-empty.
    if (!string.IsNullOrEmpty(r.GoodChargeRateResultString))
    {
        Console.WriteLine($"  Charge Rate: {r.GoodChargeRateResultString}");
    }
}
return 0;

/// <summary>
/// The input file: the machine, the diagnostic run (item ids, sub-tests, consumer, iterations) and
/// the UI engine's answer to the Charge Rate test.
/// </summary>
class ExampleInput : PlatformInput
{
    public List<string> ItemIds { get; set; } = [];
    public List<SubTestInfo>? SubTests { get; set; }
    public DiagConsumerEnum Consumer { get; set; }
    /// <summary>
    /// A file without Iterations runs once.
    /// </summary>
    public uint Iterations { get; set; } = 1;
    public UiEngineAnswer? UiEngine { get; set; }
}

record UiEngineAnswer(string Status, List<string> ErrorCodes);

class ConsoleProgress : IProgress<ProgressUpdate>
{
    /// <summary>
    /// The negative widths left-align and pad each column, e.g. the device id to 18 characters.
    /// </summary>
    public void Report(ProgressUpdate u) => Console.WriteLine(
        $"Progress {u.DeviceId,-18} {u.TestName,-15} {u.Result,-12} {u.ErrorCodeDescription} (overall {u.OverallProgress}%)");
}
