using System.Collections.Concurrent;
using System.Management;
using Stubs.Windows;
using Torritix.Client.Framework;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Diagnostics.Common;
using Torritix.GalveVex.Diagnostics.Metadata;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins.CommonPlatformServices;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Plugins.UIEngine;
using Torritix.GalveVex.TelemetryData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.GalveVex.Plugins.Tests
{
    /// <summary>
    /// Starts the plug-in as the example does: an agent holding the platform services stand-in.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// These keys select sub-tests through SubTestInfo.Key and come back as TestKey on progress
        /// updates, which is how the tests find a sub-test's own update.
        /// </summary>
        public const string PercentCharge = "idiag.battery.test.PercentCharge";
        public const string PercentHealth = "idiag.battery.test.PercentHealth";
        public const string ChargeRate = "idiag.battery.test.ChargeRate";

        /// <summary>
        /// The defaults make a battery that passes everything: 3600 of a 4000 design capacity gives
        /// percent health 90, charge 80 is above 0, and ManufacturerAccess 0 carries no failure.
        /// InstanceId and UniqueId are built from the location so that two batteries in one test
        /// stay distinct.
        /// </summary>
        public static BatteryInput Battery(BatteryLocation location = BatteryLocation.Primary, int full = 3600, uint? access = 0, int charge = 80) => new()
        {
            Location = location,
            InstanceId = $"ACPI\\PNP0C0A\\{location}",
            UniqueId = $"BAT-{location}",
            SerialNumber = 100 + (int)location,
            Status = "OK",
            DesignCapacity = 4000,
            FullChargeCapacity = full,
            DesignVoltage = 11000,
            ManufacturerAccess = access,
            RelativeStateOfCharge = charge,
        };

        /// <summary>
        /// With this manufacturer and CPU the tests expect item ids of the form
        /// Battery_&lt;Location&gt;; Sc8180xpTests and OtherPlatform_NamesBatteriesByInstanceId
        /// show how other values change the naming.
        /// </summary>
        public static BatteryDiagnostic Start(params BatteryInput[] batteries) => Start("Torritix Inc.", "TX-7840U", batteries);

        public static BatteryDiagnostic Start(string manufacturer, string cpu, params BatteryInput[] batteries)
        {
            // Each call builds its own agent, so plug-ins from different tests share no agent; the
            // static WMI instance list is what they do share.
            var agent = new Agent();
            agent.Plugins.Register(new PlatformServices(new PlatformInput { SystemManufacturer = manufacturer, CpuPartNumber = cpu, Batteries = [.. batteries] }));
            return agent.Start<BatteryDiagnostic>();
        }

        /// <summary>
        /// A machine with the SC8180XP CPU, whose batteries the Windows battery stack and WMI hold.
        /// </summary>
        public static BatteryDiagnostic StartSc8180xp(params BatteryInput[] batteries)
        {
            // The batteries are loaded into the stack before Start, so they are already there when
            // the plug-in is started.
            BatteryStack.Load(batteries);
            return Start("Torritix Inc.", "SC8180XP", batteries);
        }

        /// <summary>
        /// Builds filter entries with a key only; ChargeRateTests builds its entry by hand because
        /// it also needs parameters.
        /// </summary>
        public static List<SubTestInfo> SubTests(params string[] keys) => keys.Select(k => new SubTestInfo { Key = k }).ToList();

        public static async Task<(List<DiagnosticsDatatypeItem<BatteryDiagnosticResult>> Results, List<ProgressUpdate> Updates)> Run(
            BatteryDiagnostic plugin, List<string>? itemIds = null, BatteryDiagnosticArguments? arguments = null)
        {
            // A concurrent queue lets Report be called from any thread while the run is in
            // progress; ToList after the await gives the updates in the order they were enqueued,
            // so updates[^1] is the last one reported.
            var updates = new ConcurrentQueue<ProgressUpdate>();
            // An empty item list runs every battery and default arguments run every sub-test, as
            // the unfiltered runs below expect.
            var results = await plugin.RunDiagnosticAsync<List<DiagnosticsDatatypeItem<BatteryDiagnosticResult>>>(
                itemIds ?? [], arguments ?? new BatteryDiagnosticArguments(), new Recorder(updates), CancellationToken.None);
            return (results, updates.ToList());
        }

        private class Recorder(ConcurrentQueue<ProgressUpdate> updates) : IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate value) => updates.Enqueue(value);
        }
    }

    public class BatteryDiagnosticTests
    {
        [Fact]
        public void GetItemIds_NamesEachBatteryByLocation()
        {
            var plugin = Host.Start(Host.Battery(BatteryLocation.Primary), Host.Battery(BatteryLocation.Secondary));

            // Primary is listed before Secondary, in the order the inputs were given.
            Assert.Equal(["Battery_Primary", "Battery_Secondary"], plugin.GetItemIds(BatteryDiagnosticInfo.Guid));
        }

        [Fact]
        public void CollectData_GivesEachBatterysTelemetry()
        {
            BatteryInput first = Host.Battery(BatteryLocation.Primary);
            // The values are chosen so each conversion shows: 3012 is expected to become 301
            // Kelvin, current -850 to become 850 mA, and remaining capacity 2000 mAh to become
            // 22000 mWh.
            first.Temperature = 3012;
            first.Current = -850;
            first.RemainingCapacity = 2000;
            first.DeviceName = "battery name";
            // SMBIOS names are expected to win over the device name; the second battery has no
            // SMBIOS entry and takes its Manufacturer from ManufacturerName instead.
            first.SmBios = new SmBiosBattery("smbios maker", "smbios name", null, null);
            BatteryInput second = Host.Battery(BatteryLocation.Secondary);
            second.ManufacturerName = "battery maker";

            var records = Host.Start(first, second).CollectData(CancellationToken.None);

            Assert.Equal(["Battery_Primary", "Battery_Secondary"], records.Select(r => r.ItemId));
            var info = (BatteryDeviceInfo)records[0].Data!;
            Assert.Equal(BatteryDeviceInfo.Types.BatteryLocation.Primary, info.Location);
            // 102 is 100 + (int)location from Host.Battery, so this assertion relies on Primary
            // having the value 2 in BatteryLocation.
            Assert.Equal(102, info.SerialNumber);
            // The mWh values are mAh times the 11000 mV design voltage divided by 1000: 3600 gives
            // 39600 and 4000 gives 44000.
            Assert.Equal((3600, 39600, 4000, 44000), (info.FullChargeCapacityInmAh, info.FullChargeCapacityInmWh, info.DesignCapacityInmAh, info.DesignCapacityInmWh));
            Assert.Equal((2000, 22000), (info.RemainingCapacityInmAh, info.RemainingCapacityInmWh));
            Assert.Equal((301, 850, 80), (info.TemperatureInKelvin, info.CurrentInmA, info.CurrentChargePercentage));
            Assert.Equal(("smbios maker", "smbios name"), (info.Manufacturer, info.Name));
            Assert.Null(info.Eppid);
            Assert.Equal("battery maker", ((BatteryDeviceInfo)records[1].Data!).Manufacturer);
        }

        [Theory]
        [InlineData(null, "OK", BatteryDeviceInfo.Types.ChargingModes.Unknown, BatteryDeviceInfo.Types.BatteryStatus.Ok)]
        [InlineData(0x0008u, "Predict Failure", BatteryDeviceInfo.Types.ChargingModes.BoundedCharging, BatteryDeviceInfo.Types.BatteryStatus.PredictFailure)]
        [InlineData(0x0708u, "OK", BatteryDeviceInfo.Types.ChargingModes.BoundedCharging, BatteryDeviceInfo.Types.BatteryStatus.Ok)]
        [InlineData(0x1800u, "Lost Comm", BatteryDeviceInfo.Types.ChargingModes.ChargeDisable, BatteryDeviceInfo.Types.BatteryStatus.Lostcomm)]
        [InlineData(0x0000u, "Unheard of", BatteryDeviceInfo.Types.ChargingModes.StandardCharging, BatteryDeviceInfo.Types.BatteryStatus.Unspecified)]
        public void CollectData_MapsChargingModeAndStatus(uint? access, string status, BatteryDeviceInfo.Types.ChargingModes mode, BatteryDeviceInfo.Types.BatteryStatus expected)
        {
            // A null access is a battery with no ManufacturerAccess value, which the first case
            // expects to give an Unknown charging mode; a status string outside the known set, as
            // in the last case, is expected to give Unspecified.
            BatteryInput battery = Host.Battery(access: access);
            battery.Status = status;

            var info = (BatteryDeviceInfo)Host.Start(battery).CollectData(CancellationToken.None).Single().Data!;

            Assert.Equal((mode, expected), (info.ChargingMode, info.Status));
        }

        [Fact]
        public async Task PercentCharge_PassesAboveZeroAndFailsAtZero()
        {
            // The second battery sits exactly at 0, the boundary where the charge test is expected
            // to turn from pass to fail.
            var plugin = Host.Start(Host.Battery(BatteryLocation.Primary, charge: 80), Host.Battery(BatteryLocation.Secondary, charge: 0));

            var (results, updates) = await Host.Run(plugin, arguments: new() { SubTests = Host.SubTests(Host.PercentCharge) });

            Assert.Equal(["Battery_Primary", "Battery_Secondary"], results.Select(r => r.ItemId));
            Assert.Equal("Passed: Charge 80 was greater than 0", results[0].Data.PercentChargeGTZeroResultString);
            Assert.Equal(ResultType.Passed, results[0].Data.OverallResult.Result);
            Assert.Equal("Failed: Charge 0 was less than or equal to 0", results[1].Data.PercentChargeGTZeroResultString);
            Assert.Equal(ResultType.Failed, results[1].Data.OverallResult.Result);
            // Only PercentCharge was selected, so the health test is expected not to have run at
            // all.
            Assert.False(results[0].Data.GoodPercentHealthRun);
            // The last update must mark the whole diagnostic complete at 100 percent.
            Assert.Equal((100, true), (updates[^1].OverallProgress, updates[^1].IsDiagnosticCompleted));
        }

        [Fact]
        public async Task PercentHealth_RunsEveryIteration()
        {
            // No sub-test filter is given, and two iterations are expected to give one result per
            // iteration, each carrying its iteration number and the total.
            var (results, _) = await Host.Run(Host.Start(Host.Battery(full: 3600)), arguments: new() { Iterations = 2 });

            Assert.Equal([(1u, 2u), (2u, 2u)], results.Select(r => (r.Data.OverallResult.Iteration, r.Data.OverallResult.TotalIterations)));
            Assert.All(results, r => Assert.Equal("Passed: Percent health 90 was greater than or equal to 65%", r.Data.GoodPercentHealthResultString));
            Assert.All(results, r => Assert.Equal(ResultType.Passed, r.Data.OverallResult.Result));
        }

        [Theory]
        [InlineData(2600, DiagConsumerEnum.Default, ResultType.Passed, "Passed: Percent health 65 was greater than or equal to 65%")]
        [InlineData(2599, DiagConsumerEnum.Default, ResultType.Passed, "Passed: Percent health 64 was between 51% and 64%")]
        [InlineData(2000, DiagConsumerEnum.Default, ResultType.Warning, "Warning: Percent health 50 was between 26% and 50%")]
        [InlineData(2000, DiagConsumerEnum.IDRAQ, ResultType.Passed, "Warning: Percent health 50 was between 26% and 50%")]
        [InlineData(1000, DiagConsumerEnum.Default, ResultType.Failed, "Failed: Percent health 25 was less than 25%")]
        public async Task PercentHealth_GradesHealthLevels(int full, DiagConsumerEnum consumer, ResultType expected, string text)
        {
            var arguments = new BatteryDiagnosticArguments { SubTests = Host.SubTests(Host.PercentHealth), DiagConsumer = consumer };

            var (results, _) = await Host.Run(Host.Start(Host.Battery(full: full)), arguments: arguments);

            Assert.Equal((expected, text), (results.Single().Data.OverallResult.Result, results.Single().Data.GoodPercentHealthResultString));
        }

        [Theory]
        [InlineData(0x0900u, 3600, ResultType.Failed, "Failed: battery permanent failure found - Hardware Fuse Blow")]
        [InlineData(0x1900u, 3600, ResultType.Failed, "Failed: battery permanent failure found - Cell Imbalance Failure")]
        [InlineData(0x2900u, 3600, ResultType.Failed, "Failed: battery permanent failure found - Over Voltage Failure")]
        [InlineData(0x3900u, 3600, ResultType.Failed, "Failed: battery permanent failure found - FET Failure")]
        [InlineData(0x6A00u, 3600, ResultType.Warning, "Warning: battery soft failure found - Over Current On Charge")]
        [InlineData(0xBA00u, 3600, ResultType.Warning, "Warning: battery soft failure found - Over Current On Discharge")]
        [InlineData(0x5B00u, 3600, ResultType.Warning, "Warning: battery soft failure found - Over Heat At Start Of Charge")]
        [InlineData(0x7B00u, 1200, ResultType.Warning, "Warning: battery soft failure found - Over Heat While Charging")]
        [InlineData(0x8B00u, 3600, ResultType.Warning, "Warning: battery soft failure found - Over Heat During Discharge")]
        [InlineData(0x6A00u, 2400, ResultType.Warning, "Warning: battery soft failure found - Over Current On Charge")]
        [InlineData(0x8B00u, 800, ResultType.Failed, "Failed: Percent health 20 was less than 26%")]
        [InlineData(0x1A00u, 3600, ResultType.Error, "CPS Failed: Unknown over current failure: 6656")]
        public async Task PercentHealth_DecodesManufacturerAccessFailures(uint access, int full, ResultType expected, string text)
        {
            var arguments = new BatteryDiagnosticArguments { SubTests = Host.SubTests(Host.PercentHealth) };

            var (results, _) = await Host.Run(Host.Start(Host.Battery(full: full, access: access)), arguments: arguments);

            Assert.Equal((expected, text), (results.Single().Data.OverallResult.Result, results.Single().Data.GoodPercentHealthResultString));
        }

        [Fact]
        public async Task PercentHealth_WithoutManufacturerAccess_GradesCapacitiesAlone()
        {
            // 1200 of 4000 is 30 percent, which falls in the 26 to 50 band.
            var (results, _) = await Host.Run(Host.Start(Host.Battery(full: 1200, access: null)), arguments: new() { SubTests = Host.SubTests(Host.PercentHealth) });

            Assert.Equal("Warning: Percent health 30 was between 26% and 50%", results.Single().Data.GoodPercentHealthResultString);
        }

        [Fact]
        public async Task UnknownItemId_GetsNoDeviceUpdateAndNoResult()
        {
            var plugin = Host.Start(Host.Battery(BatteryLocation.Primary));

            // Battery_Tertiary names no battery of this machine.
            var (results, updates) = await Host.Run(plugin, ["Battery_Primary", "Battery_Tertiary"]);

            Assert.Equal("Battery_Primary", results.Single().ItemId);
            // The unknown id gets exactly one update, an Error at 100 percent, and no result
            // entry.
            ProgressUpdate noDevice = updates.Single(u => u.DeviceId == "Battery_Tertiary");
            Assert.Equal((ResultType.Error, 100), (noDevice.Result, noDevice.OverallProgress));
        }

        [Fact]
        public async Task SubTestFilter_RunsOnlySelectedTestsAndReportsUnknownKeys()
        {
            // One known key and one that no sub-test has; the unknown key is expected to be
            // reported as NotSupported and not to stop the run.
            var arguments = new BatteryDiagnosticArguments { SubTests = Host.SubTests(Host.PercentHealth, "idiag.battery.test.Bogus") };

            // Charge 0 would fail PercentCharge, so an overall Passed proves that the filter kept
            // it from running.
            var plugin = Host.Start(Host.Battery(charge: 0));
            var (results, updates) = await Host.Run(plugin, arguments: arguments);

            BatteryDiagnosticResult result = results.Single().Data;
            Assert.False(result.PercentChargeGTZeroRun);
            Assert.True(result.GoodPercentHealthRun);
            Assert.Equal(ResultType.Passed, result.OverallResult.Result);
            ProgressUpdate notSupported = updates.Single(u => u.TestKey == "idiag.battery.test.Bogus");
            Assert.Equal(ResultType.NotSupported, notSupported.Result);
            Assert.DoesNotContain(updates, u => u.TestKey == Host.PercentCharge);

            // A second run on the same plug-in without a filter is expected to run both tests and
            // fail on charge, showing the filter did not carry over.
            var (unfiltered, _) = await Host.Run(plugin);
            Assert.Equal((true, true, ResultType.Failed), (unfiltered.Single().Data.PercentChargeGTZeroRun, unfiltered.Single().Data.GoodPercentHealthRun, unfiltered.Single().Data.OverallResult.Result));
        }

        [Fact]
        public async Task RunAfterAFailedRun_EndsWithItsOwnResult()
        {
            var plugin = Host.Start(Host.Battery());
            // IDRAQ with no filter makes the charge rate test call the UI engine, whose InvokeUI
            // throws; the exception is expected to reach the caller of RunDiagnosticAsync.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Host.Run(plugin, arguments: new() { DiagConsumer = DiagConsumerEnum.IDRAQ, UiEngineInterfaceProxy = new UnreachableUiEngine() }));

            var (_, updates) = await Host.Run(plugin);

            // The next run on the same plug-in must finish with its own Passed, 100 percent and
            // completed update, with nothing left over from the failed run.
            Assert.Equal((ResultType.Passed, 100, true), (updates[^1].Result, updates[^1].OverallProgress, updates[^1].IsDiagnosticCompleted));
        }

        private class UnreachableUiEngine : uiEngineServerInterfaces
        {
            /// <summary>
            /// Every member throws, so the first call into the UI engine ends the run.
            /// </summary>
            public Task InvokeUI(string idmName, ushort processType, string deviceIndex, List<SubTestParam> parameters, CancellationToken cancellationToken) => throw new InvalidOperationException("The UI engine is not running.");
            public Task<string> GetTestStatus() => throw new InvalidOperationException();
            public Task<List<string>> GetTestErrorCodes() => throw new InvalidOperationException();
        }

        [Fact]
        public async Task OtherPlatform_NamesBatteriesByInstanceId()
        {
            BatteryInput battery = Host.Battery(BatteryLocation.NA);
            battery.InstanceId = "BAT0";
            // With a different manufacturer and CPU, the item id is expected to come from
            // InstanceId and not from the location.
            var plugin = Host.Start("Other Corp", "X-1", battery);

            Assert.Equal(["Battery_BAT0"], plugin.GetItemIds(BatteryDiagnosticInfo.Guid));
            var (results, _) = await Host.Run(plugin, ["Battery_BAT0"]);
            Assert.Equal(ResultType.Passed, results.Single().Data.OverallResult.Result);
        }
    }

    public class ChargeRateTests
    {
        /// <summary>
        /// Builds IDRAQ arguments that select only the charge rate test, with the given parameters
        /// passed on to the UI engine.
        /// </summary>
        private static BatteryDiagnosticArguments IdraqArguments(UiEngine engine, params SubTestParameter[] parameters) => new()
        {
            DiagConsumer = DiagConsumerEnum.IDRAQ,
            UiEngineInterfaceProxy = engine,
            SubTests = [new SubTestInfo { Key = Host.ChargeRate, Parameters = [.. parameters] }],
        };

        [Fact]
        public async Task ChargeRate_ForIdraq_RunsThePowerTestThroughTheUiEngine()
        {
            // The stub reports this status only after InvokeUI was called, so a Failed result also
            // shows the test went through the engine.
            var engine = new UiEngine("Failed", ["2000-0331", "2000-0333"]);
            // The name carries spaces on both sides; the request is expected to carry it trimmed.
            var arguments = IdraqArguments(engine, new SubTestParameter { Name = " MinChargeRate ", Value = "5000" });

            var (results, updates) = await Host.Run(Host.Start(Host.Battery()), arguments: arguments);

            BatteryDiagnosticResult result = results.Single().Data;
            // The engine's error codes are expected to be joined with a comma into the result
            // string when the status is Failed.
            Assert.Equal(("2000-0331,2000-0333", ResultType.Failed), (result.GoodChargeRateResultString, result.OverallResult.Result));
            Assert.Equal(ResultType.Failed, updates.Last(u => u.TestKey == Host.ChargeRate).Result);
            var request = engine.Requests.Single();
            // The test is expected to reach the engine as BatteryIDM with the power tests process
            // type and device index "1" for this single primary battery.
            Assert.Equal(("BatteryIDM", (ushort)IDMProcessType.PowerTests, "1"), (request.IdmName, request.ProcessType, request.DeviceIndex));
            Assert.Equal(("MinChargeRate", "5000"), (request.Parameters.Single().Name, request.Parameters.Single().Value));
        }

        [Theory]
        [InlineData("Passed", ResultType.Passed)]
        [InlineData("Aborted", ResultType.Cancelled)]
        [InlineData("TimedOut", ResultType.Timedout)]
        [InlineData("InternalError", ResultType.Error)]
        public async Task ChargeRate_MapsTheUiEngineStatus(string status, ResultType expected)
        {
            // Each engine status is expected to map to its own result type; none of them is
            // Failed, so the error codes are not read and the result string stays empty.
            var (results, _) = await Host.Run(Host.Start(Host.Battery()), arguments: IdraqArguments(new UiEngine(status, ["unused"])));

            Assert.Equal((expected, string.Empty), (results.Single().Data.OverallResult.Result, results.Single().Data.GoodChargeRateResultString));
        }

        [Fact]
        public async Task ChargeRate_IsNotSupportedForAnotherConsumer()
        {
            var engine = new UiEngine("Passed", []);
            // The engine is supplied, but with the default consumer the charge rate test must not
            // call it.
            var arguments = new BatteryDiagnosticArguments { UiEngineInterfaceProxy = engine, SubTests = Host.SubTests(Host.PercentCharge, Host.ChargeRate) };

            var (results, updates) = await Host.Run(Host.Start(Host.Battery()), arguments: arguments);

            Assert.Empty(engine.Requests);
            Assert.Equal(ResultType.NotSupported, updates.Single(u => u.TestKey == Host.ChargeRate).Result);
            // The NotSupported sub-test is expected not to lower the overall result that
            // PercentCharge sets.
            Assert.Equal(ResultType.Passed, results.Single().Data.OverallResult.Result);
        }
    }

    public class Sc8180xpTests
    {
        [Fact]
        public void GetItemIds_AreTheDriversUniqueIds()
        {
            var plugin = Host.StartSc8180xp(Host.Battery(BatteryLocation.Primary), Host.Battery(BatteryLocation.Secondary));

            // On this CPU the driver's UniqueId becomes the item id, and every handle opened while
            // listing the batteries must be closed again.
            Assert.Equal(["BAT-Primary", "BAT-Secondary"], plugin.GetItemIds(BatteryDiagnosticInfo.Guid));
            Assert.Equal(0, BatteryStack.OpenHandles);
        }

        [Fact]
        public void CollectData_IsEmpty()
        {
            // No telemetry is expected for this platform, even with a battery present.
            Assert.Empty(Host.StartSc8180xp(Host.Battery()).CollectData(CancellationToken.None));
        }

        [Fact]
        public async Task Diagnostic_TakesChargeFromWmiAndHealthFromTheDriver()
        {
            // Percent charge comes from WMI and health from the driver: 1200 of 4000 is 30
            // percent, a Warning, which becomes the second battery's overall result.
            var plugin = Host.StartSc8180xp(Host.Battery(BatteryLocation.Primary, full: 3600, charge: 80), Host.Battery(BatteryLocation.Secondary, full: 1200, charge: 55));

            var (results, _) = await Host.Run(plugin);

            Assert.Equal(["BAT-Primary", "BAT-Secondary"], results.Select(r => r.ItemId));
            Assert.Equal(("Passed: Charge 80 was greater than 0", "Passed: Percent health 90 was greater than or equal to 65%", ResultType.Passed),
                (results[0].Data.PercentChargeGTZeroResultString, results[0].Data.GoodPercentHealthResultString, results[0].Data.OverallResult.Result));
            Assert.Equal(("Passed: Charge 55 was greater than 0", "Warning: Percent health 30 was between 26% and 50%", ResultType.Warning),
                (results[1].Data.PercentChargeGTZeroResultString, results[1].Data.GoodPercentHealthResultString, results[1].Data.OverallResult.Result));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Diagnostic_WithoutWmiCharge_GivesPercentChargeError(bool batteryInWmi)
        {
            BatteryInput battery = Host.Battery();
            // With no charge value the WMI instance has nothing to read; the false case then
            // clears WMI so the battery is missing from it altogether.
            battery.RelativeStateOfCharge = null;
            var plugin = Host.StartSc8180xp(battery);
            if (!batteryInWmi)
            {
                ManagementObject.Clear();
            }

            var (results, _) = await Host.Run(plugin, arguments: new() { SubTests = Host.SubTests(Host.PercentCharge) });

            Assert.Equal(ResultType.Error, results.Single().Data.OverallResult.Result);
            // Both cases are expected to end in an Error whose text starts with the CPS prefix.
            Assert.StartsWith("CPS Failed: ", results.Single().Data.PercentChargeGTZeroResultString);
        }

        [Fact]
        public async Task Diagnostic_OnOneOfTwoBatteries_Completes()
        {
            var plugin = Host.StartSc8180xp(Host.Battery(BatteryLocation.Primary), Host.Battery(BatteryLocation.Secondary));

            // Only the second battery is selected, and the run must still end with a completed
            // update at 100 percent.
            var (results, updates) = await Host.Run(plugin, ["BAT-Secondary"]);

            Assert.Equal("BAT-Secondary", results.Single().ItemId);
            Assert.Equal((100, true), (updates[^1].OverallProgress, updates[^1].IsDiagnosticCompleted));
        }
    }
}
