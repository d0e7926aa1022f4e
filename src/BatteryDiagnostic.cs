/*
 * Runs battery diagnostics as a plugin. It lists the machine's batteries as item IDs. For each
 * selected battery it runs a Percent Charge test, a Percent Health test and, for the IDRAQ
 * consumer, a Charge Rate test, reporting progress and a result for each iteration. The
 * constructor checks the processor once and fixes the back end for the object's lifetime: the
 * platform-services battery interface plus a data retriever, or a Windows battery API when the
 * processor string is SC8180XP. RunBatteryTestAsync matches selected IDs to batteries, stores the
 * chosen battery in a field and then calls GetDiagnosticResultsAsync, whose subtest methods read
 * that field back. The progress, filter, consumer and completed-count fields are reset per run or
 * per iteration and shared by every subtest.
 */
using Torritix.GalveVex.Common;
using Torritix.GalveVex.Common.Utilities;
using Torritix.GalveVex.Common.Utilities.BaseClasses;
using Torritix.GalveVex.Diagnostics.Common;
using Torritix.GalveVex.Diagnostics.Metadata;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Metadata;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Metadata;
using Google.Protobuf.WellKnownTypes;
using Diag = Torritix.Common.DiagWrapper;
using CpsDataRetrievalMethod = Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces.SupportedDataRetrievalInterface;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Diagnostics.Common.Interfaces;
using System.Management;
using Torritix.GalveVex.Common.Interfaces;
using Torritix.GalveVex.Sdk.Common.Identifiers;
using ArgumentException = System.ArgumentException;
using Enum = System.Enum;
namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// Plugin entry class. Its Id, Name, Version and Description constants feed the registration
    /// attribute. Work is split between the DiagnosticMethod entry point, a per-battery iteration
    /// loop, and one method per subtest that writes into a shared result object.
    /// </summary>
    [Plugin(Id, Name, Version = Version, Description = Description)]
    [PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}")]
    public class BatteryDiagnostic : BaseDiagnosticPlugin
    {
        /// <summary>
        /// Logged as the error text whenever a subtest or iteration throws; the detailed exception
        /// goes to the debug log chained after it.
        /// </summary>
        internal const string ErrorMessage = "Failure during the execution of the Battery diagnostic.";
        internal const string CollectErrorMessage = "Failure executing the Battery Telemetry Data Collection.";
        private const string Id = "{54871300-49e4-4d24-81a8-45af1147d130}";
        private const string Name = "Battery Diagnostics Plugin";
        private const string LogId = "BattDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run battery diagnostic tests";
        /// <summary>
        /// Passed to the UI engine's InvokeUI when the Charge Rate test starts the power test.
        /// </summary>
        private const string IdmName = "BatteryIDM";
        /// <summary>
        /// Joined with the battery location or instance ID to form item IDs on the
        /// platform-services path. RunBatteryTestAsync splits on the underscore to recover the part
        /// after it, and REKey values reuse the prefix.
        /// </summary>
        private const string ItemIdPrefix = "Battery_";
        private const uint Failure = 0xFFFF;
        /// <summary>
        /// FAILURE_MASK isolates the category bits of the manufacturer-access word. The category
        /// decides which group of constants below applies, and a second mask then picks the
        /// subtype.
        /// </summary>
        private const uint FAILURE_MASK              = 0x0F00;
        /// <summary>
        /// The permanent type mask keeps two bits, so the masked value can only be 0x0000, 0x1000,
        /// 0x2000 or 0x3000, each matched by a constant below. The soft mask keeps four bits, so
        /// subtypes not listed reach the throwing default arms.
        /// </summary>
        private const uint PERMENANT_FAILURE_TYPE_MASK = 0x3000;
        private const uint SOFT_FAILURE_TYPE_MASK      = 0xF000;
        
        /// <summary>
        /// Permanent failure category and its subtypes. Example: 0x2900 masked with FAILURE_MASK
        /// gives 0x0900, a permanent failure; masked with the permanent type mask it gives 0x2000,
        /// which maps to OverVoltage.
        /// </summary>
        private const uint PERMENENT_FAILURE           = 0x0900;
        private const uint HARDWARE_FUSE_BLOW          = 0x0000;
        private const uint CELL_IMBALANCE              = 0x1000;
        private const uint OVER_VOLTAGE                = 0x2000;
        private const uint FET                         = 0x3000;
        
        /// <summary>
        /// Over-current category. Example: 0x6A00 gives category 0x0A00 and subtype 0x6000, so over
        /// current on charge.
        /// </summary>
        private const uint OVER_CURRENT                = 0x0A00;
        private const uint OVER_CURRENT_ON_CHARGE      = 0x6000;
        private const uint OVER_CURRENT_ON_DISCHARGE   = 0xB000;
        
        /// <summary>
        /// Over-heat category. Example: 0x7B00 gives category 0x0B00 and subtype 0x7000, so over
        /// heat while charging.
        /// </summary>
        private const uint OVER_HEAT                   = 0x0B00;
        private const uint OVER_HEAT_DURING_DISCHARGE  = 0x8000;
        private const uint OVER_HEAT_AT_START_OF_CHARGE= 0x5000;
        private const uint OVER_HEAT_WHILE_CHARGING    = 0x7000;

        /// <summary>
        /// Set once in the constructor. Every method that touches a battery branches on it to use
        /// either the platform-services objects or the Windows battery API.
        /// </summary>
        private bool _isWarlockARMCPU = false;
        /// <summary>
        /// Created only on the platform-services path. On the ARM path it stays unset, and
        /// CollectData returns an empty list instead of using it.
        /// </summary>
        private readonly Lazy<IBatteryDataRetriever> _retriever;
        private readonly Lazy<ICommonPlatformServices> _cps;
        /// <summary>
        /// Created only on the ARM path.
        /// </summary>
        private WinBatteryApi _winApi;
        /// <summary>
        /// Running overall progress percent across all devices and subtests of one run. It is reset
        /// to 0 in RunBatteryTestAsync and advanced after each finished subtest.
        /// </summary>
        private int? _lastOverallProgressReported;
        /// <summary>
        /// Counts the subtests finished in the current iteration. Each subtest method increments it
        /// when done, and the progress lambda compares it with the number of runnable tests to spot
        /// the last one.
        /// </summary>
        private int _completedSubTestsCount;
        /// <summary>
        /// Battery handed from RunBatteryTestAsync to GetDiagnosticResultsAsync and the subtest
        /// methods. It is set through the setter just before each battery's tests run.
        /// </summary>
        private IBattery IbatteryUnderTest;
        private WinBattery WinbatteryUnderTest;
        /// <summary>
        /// Subtest filter taken from the arguments; an empty list means every applicable subtest
        /// runs.
        /// </summary>
        private List<Torritix.GalveVex.Metadata.SubTestInfo> subTestInfos = [];
        private List<Torritix.GalveVex.Metadata.SubTestInfo> _allSubTests = [];
        private UIEngine.uiEngineServerInterfaces _uiEngineInterfaceProxy;
        /// <summary>
        /// Copied from the arguments at the start of each battery's tests. It decides whether
        /// Charge Rate is offered and whether Warning-band health counts as Passed.
        /// </summary>
        private UIEngine.DiagConsumerEnum diagConsumer;
        /// <summary>
        /// Set when an iteration throws, so the finally block reports an Error completion instead
        /// of topping progress up to 100. It is reset only at the start of RunBatteryTestAsync.
        /// </summary>
        private bool _hasExceptionOccured;
        public override void OnStart()
        {
        }

        /// <summary>
        /// Resolves the platform-services plugin lazily, then probes the processor at once, which
        /// forces that lookup during construction. The probe result fixes which back end is built:
        /// a BatteryDataRetriever over the platform services, or a WinBatteryApi.
        /// </summary>
        public BatteryDiagnostic(IAgent agent) : base(LogId, Torritix.GalveVex.Metadata.BatteryDiagnosticInfo.Guid)//No LogId field in metadata, so hard CODE here
        {
            _agent = agent;
            _cps = new Lazy<ICommonPlatformServices>(() => _agent.PluginManager.FindPluginsByType<ICommonPlatformServices>(PluginResolution.Default).FirstOrDefault());
            if (_cps == null)
            {
                throw new UnavailablePluginDependencyException($"The CPS cannot be resolved.");
            }
            // If the plugin lookup yields null, the probe's member access throws inside its try
            // block and the probe returns false, so the platform-services path is chosen.
            _isWarlockARMCPU = IsARMWarlockCPU();
            if (!_isWarlockARMCPU)
            {
                _retriever = new Lazy<IBatteryDataRetriever>(() => new BatteryDataRetriever(_log, _cps));
            }
            else
            {
                _winApi = new WinBatteryApi(_log);
            }
        }

        /// <summary>
        /// Item ID suffix: the location name when the battery has one. Batteries whose location is
        /// NA are told apart by instance ID instead.
        /// </summary>
        private string MapBattery(IBattery b)
        {
            return b.BatteryLocation == BatteryLocation.NA ? b.BatteryInstanceId : $"{b.BatteryLocation}";
        }

        /// <summary>
        /// Item IDs take the form RunBatteryTestAsync matches against: a prefixed location or
        /// instance ID on the platform-services path, the bare unique ID on the ARM path. The
        /// diagnosticId argument does not affect the result.
        /// </summary>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            if (!_isWarlockARMCPU)
            { 
                return _cps?.Value.EnumerateBatteries(CpsDataRetrievalMethod.WMI).Select(b => $"{ItemIdPrefix}{MapBattery(b)}").ToList();
            }
            else
            {
                return _winApi.EnumerateBatteries().Select(b => $"{b.BatteryUniqueID}").ToList();
            }
        }

        /// <summary>
        /// Telemetry collection exists only on the platform-services path; the ARM path returns an
        /// empty list.
        /// </summary>
        public override List<Torritix.GalveVex.Common.CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            if (!_isWarlockARMCPU)
            {
                return _retriever.Value.CollectData(cancellationToken);
            }
            else
            {
                return [];
            }
        }

        /// <summary>
        /// Method toi detect whether the CPU model belongs to Warlock
        /// </summary>
        private bool IsARMWarlockCPU()
        {           
            // Reads the string at offset 0x22 of the first SMBIOS processor structure and compares
            // it exactly, case-sensitively, with SC8180XP. An empty structure list, a null
            // platform-services object or any read error throws into the catch, which logs at
            // debug level and yields false.
            try
            {
                List<Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities.SmBiosStructure> processorStructList = _cps.Value.SmBiosInstance.GetStructsByType(SupportedStructureTypes.Processor);
                string? processorStr = _cps.Value.SmBiosInstance.GetValueByOffset<string>(processorStructList.ElementAt(0), 0x22, 1);
                _log.Info($"CPU : {processorStr}");               
                if (!string.IsNullOrEmpty(processorStr) && processorStr.Equals("SC8180XP"))
                {
                    return true;
                }
            }
            catch(Exception exp)
            {
                _log.Debug($"{nameof(IsARMWarlockCPU)}: An exception occurred {exp}");
            }
            return false;
        }

        private void SetIBatteryUnderTest(IBattery batt) 
        {    
            IbatteryUnderTest = batt;
        }
        private void SetWinBatteryUnderTest(WinBattery batt)
        {
            WinbatteryUnderTest = batt;
        }
        private IBattery GetIBatteryUnderTest()
        {
            return IbatteryUnderTest;
        }
        private WinBattery GetWinBatteryUnderTest()
        {
            return WinbatteryUnderTest;
        }

        /// <summary>
        /// Entry point run by the framework. For each ID the selection yields, it finds the
        /// matching battery, stores it as the battery under test and runs all iterations of its
        /// subtests. Each result is tagged with the item ID, or with the battery's unique ID on the
        /// ARM path. Devices that cannot be matched or are flagged invalid get a no-device update
        /// and are skipped, but still advance deviceIndex, so percentages stay based on the whole
        /// selection.
        /// </summary>
        [BaseDiagnostic.DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<BatteryDiagnosticResult>>> RunBatteryTestAsync
        (
            List<string> selectedItemIDs,
            BatteryDiagnosticArguments arguments,
            IProgress<ProgressUpdate> progress,
            CancellationToken cancellationToken)
        {

            const char Delim = '_';
            _log.Trace("Starting diagnostic RunBatteryTestAsync");
            var results = new List<DiagnosticsDatatypeItem<BatteryDiagnosticResult>>();
            int deviceIndex = 1;
            _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;
            // Both fields carry across the batteries of one run, so they are reset here and
            // nowhere else.
            _lastOverallProgressReported = 0;
            _hasExceptionOccured = false;
            subTestInfos = [];
            // A non-empty SubTests list becomes the filter. A null or empty list leaves the filter
            // empty, which means run all.
            if (arguments.SubTests?.Count > 0)
            {
                subTestInfos = arguments.SubTests;
                _log.Info("Applied filter on the SubTests");
            }
            cancellationToken.ThrowIfCancellationRequested();
            int totalDeviceCount;
            if (!_isWarlockARMCPU)
            {
                if (_cps == null)
                {
                    // Sends a single Error update under the Percent Charge key with both progress
                    // values at 100, then returns no results.
                    _log.Error(ErrorMessage).Debug("RunBatteryTestAsync: cps handle is null.");
                    progress?.Report(new ProgressUpdate
                    {
                        OverallProgress = 100,
                        Progress = 100,
                        StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                        ResultKey = GetMappedResultKey(ResultType.Error),
                        Result = ResultType.Error,
                        ErrorCodeDescription = "CPS not loaded",
                        TestName = "Percent Charge",
                        TestKey = "idiag.battery.test.PercentCharge"
                    });
                    return [];
                }
                // The same enumeration feeds both the ID list given to GetDeviceStatus and the
                // lookup below, so IDs and battery objects line up.
                List<IBattery>? batteries = _cps.Value.EnumerateBatteries(CpsDataRetrievalMethod.WMI);
                // GetDeviceStatus pairs each selected ID with flags, and the loop treats the
                // second flag as device valid. An empty result ends the run with no results.
                var selectedDevices = GetDeviceStatus(batteries?.Select(batt => $"{ItemIdPrefix}{MapBattery(batt)}")?.ToList(), selectedItemIDs, progress, "Percent Charge", "idiag.battery.test.PercentCharge");

                if (!selectedDevices.Any())
                {
                    return [];
                }

                // Example: three selected IDs give totalDeviceCount 3, and a skipped second device
                // reports 2 * 100 / 3 = 66 percent.
                totalDeviceCount = selectedDevices.Count();
                foreach ((string, bool, bool) device in selectedDevices)
                {
                    IBattery? testBattery = null;

                    if (IsTorritixPlatform())
                    {
                        // On these platforms the ID suffix is parsed back into a BatteryLocation,
                        // and the first battery with that location is picked. An ID without the
                        // prefix, or with a suffix that does not parse, leaves testBattery null.
                        if (device.Item1.StartsWith(ItemIdPrefix) && Enum.TryParse(typeof(BatteryLocation), device.Item1.Split(Delim)[1], out object? parsedBattery))
                        {
                            testBattery = batteries.Where(b => b.BatteryLocation == (BatteryLocation)parsedBattery).FirstOrDefault();
                        }
                    }
                    else
                    {
                        // Elsewhere, the text between the first and second underscore is matched
                        // case-insensitively as a substring of each instance ID. Only that segment
                        // is used if the instance ID itself contains underscores.
                        string battery_instanceID = device.Item1.Split(Delim)[1];
                        testBattery = batteries.Where(b => b.BatteryInstanceId.Contains(battery_instanceID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    }
                    if (testBattery == null || !device.Item2)
                    {
                        _log.Warning($"The battery '{device.Item1}' is not valid {device.Item2}");
                        SendNoDeviceProgressUpdate(progress, "Percent Charge", "idiag.battery.test.PercentCharge", device.Item1, (int)(deviceIndex * 100d / totalDeviceCount));
                        deviceIndex++;
                        continue;
                    }
                    SetIBatteryUnderTest(testBattery);

                    // The battery must be set before this call, because the subtests read it from
                    // the field rather than from a parameter.
                    List<BatteryDiagnosticResult> res = await GetDiagnosticResultsAsync(arguments, progress, deviceIndex, totalDeviceCount, cancellationToken);
                    results.AddRange(res.Select(item => new DiagnosticsDatatypeItem<BatteryDiagnosticResult>(item, device.Item1, DateTimeOffset.UtcNow)));
                    deviceIndex++;
                }
            }
            else
            {
                // ARM path: item IDs are bare unique IDs, matched case-insensitively by substring,
                // with no prefix to strip.
                List<WinBattery> batteries = _winApi.EnumerateBatteries();
                var selectedDevices = GetDeviceStatus(batteries?.Select(batt => batt.BatteryUniqueID)?.ToList(), selectedItemIDs, progress, "Percent Charge", "idiag.battery.test.PercentCharge");
                if (!selectedDevices.Any())
                {
                    return [];
                }
                totalDeviceCount = selectedDevices.Count();
                foreach ((string, bool, bool) device in selectedDevices)
                {
                    string battery_ID = device.Item1;
                    WinBattery? testBattery = batteries.FirstOrDefault(battery => battery.BatteryUniqueID.Contains(battery_ID, StringComparison.OrdinalIgnoreCase));
                    if (testBattery == null || !device.Item2)
                    {
                        SendNoDeviceProgressUpdate(progress, "Percent Charge", "idiag.battery.test.PercentCharge", device.Item1, (int)(deviceIndex * 100d / totalDeviceCount));
                        deviceIndex++;
                        continue;
                    }
                    SetWinBatteryUnderTest(testBattery);
                    List<BatteryDiagnosticResult> res = await GetDiagnosticResultsAsync(arguments, progress, deviceIndex, totalDeviceCount, cancellationToken);
                    // Results here are tagged with the battery's own unique ID rather than the
                    // selected item ID.
                    results.AddRange(res.Select(item => new DiagnosticsDatatypeItem<BatteryDiagnosticResult>(item, testBattery.BatteryUniqueID, DateTimeOffset.UtcNow)));
                    deviceIndex++;
                }
            }
            return results;
        }

        /// <summary>
        /// Lists the subtests the current consumer supports, each with name, status code, order, RE
        /// key and test key; Charge Rate is added only for IDRAQ. It reads diagConsumer, so it is
        /// called after GetDiagnosticResultsAsync sets that field. The catch only rethrows.
        /// </summary>
        private List<Diag.Helper.DIAGNOSTIC_INFO> GetBatteryDiagnosticsFullList()
        {
            try
            {
                List<Diag.Helper.DIAGNOSTIC_INFO> diagnosticsFullList = new();
                diagnosticsFullList.Add(new Diag.Helper.DIAGNOSTIC_INFO("Percent Charge", "D0301", 1, "Battery_PercentCharge_D0301", true, "idiag.battery.test.PercentCharge"));
                diagnosticsFullList.Add(new Diag.Helper.DIAGNOSTIC_INFO("Percent Health", "D0302", 2, "Battery_PercentHealth_D0302", true, "idiag.battery.test.PercentHealth"));

                // Add Charge Rate based on the Diagnostic Consumer(currently Idraq Only)
                if (diagConsumer == UIEngine.DiagConsumerEnum.IDRAQ)
                {
                    diagnosticsFullList.Add(new Diag.Helper.DIAGNOSTIC_INFO("Charge Rate", "D0303", 3, "Battery_ChargeRate_D0303", true, "idiag.battery.test.ChargeRate"));
                }
                return diagnosticsFullList;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A subtest to run: a factory for its task plus a display name. The name without spaces
        /// forms the test key, so Percent Charge becomes idiag.battery.test.PercentCharge, and the
        /// name also selects the status code D0301, D0302 or D0303.
        /// </summary>
        private record TestConfig(Func<Task<ResultType>> Method, string Name);

        /// <summary>
        /// Runs the requested number of iterations on the battery under test. Each iteration builds
        /// a fresh result, assembles and filters the subtest list, reports requested but
        /// unsupported subtests, runs the rest and combines all their result keys into the
        /// iteration's overall result. One ProgressUpdate object is reused and changed throughout,
        /// and every report sends a clone so listeners get a snapshot.
        /// </summary>
        private async Task<List<BatteryDiagnosticResult>> GetDiagnosticResultsAsync(BatteryDiagnosticArguments battArgs, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            List<BatteryDiagnosticResult> batteryDiagnosticResults = new();
            WinBattery? winbattery = null;
            IBattery? ibattery = null;
            diagConsumer = battArgs.DiagConsumer;

            var progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                Result = ResultType.InProgress,
                ResultKey = GetMappedResultKey(ResultType.InProgress),
            };

            // SetBatteryUnderTest and Send the First Update
            if (_isWarlockARMCPU)
            {
                winbattery = GetWinBatteryUnderTest();
                progressData.DeviceId = winbattery.BatteryUniqueID;
            }
            else
            {
                ibattery = GetIBatteryUnderTest();
                progressData.DeviceId = $"{ItemIdPrefix}{MapBattery(ibattery)}";
            }
            // First report for this battery: InProgress with the device ID set, before any subtest
            // starts.
            progress?.Report(progressData.Clone());
            _log.Trace($"Starting execution of {nameof(BatteryDiagnostic)}: {progressData.OverallProgress}% done.");
            try
            {
                // Zero iterations run no tests and return an empty list, though the finally block
                // still runs.
                for (uint iteration = 0; iteration < battArgs.Iterations; iteration++)
                {
                    BatteryDiagnosticResult battResult = new BatteryDiagnosticResult
                    {
                        DiagnosticType = BatteryDiagnosticType.BATTERY_HEALTH,
                        OverallResult = new DiagnosticResult
                        {
                            Iteration = iteration + 1,
                            TotalIterations = battArgs.Iterations
                        },
                        PercentChargeGTZeroRun = false,
                        GoodPercentHealthRun = false,
                    };

                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Reset per iteration because each subtest method increments it on
                        // completion.
                        _completedSubTestsCount = 0;
                        List<TestConfig> runnableTests = [];
                        List<TestConfig> testList = [];
                        List<UIEngine.SubTestParam> subtestParams = [];
                        // Percent Charge is always a candidate. The health test depends on the
                        // back end, and Charge Rate is added further down only for IDRAQ.
                        testList.Add(new TestConfig(() => PercentChargeGTZeroAsync(battArgs, battResult, cancellationToken), "Percent Charge"));
                        if (_isWarlockARMCPU)
                        {
                            testList.Add(new TestConfig(() => Win32PercentHealthAsync(winbattery, battArgs, battResult, cancellationToken), "Percent Health"));
                        }
                        else
                        {
                            testList.Add(new TestConfig(() => GoodPercentHealthAsync(ibattery, battArgs, battResult, cancellationToken), "Percent Health"));
                        }
                        // The full requested list is kept for the Charge Rate parameter lookup;
                        // unlike subTestInfos it may be null, hence the null-conditional calls.
                        _allSubTests = battArgs.SubTests;
                        // Parameters of a requested Charge Rate subtest are copied, with trimmed
                        // names, for the UI engine call. With no such subtest the list stays
                        // empty.
                        var testChargeRate = _allSubTests?.Where(x => x.Key == "idiag.battery.test.ChargeRate")
                                                            ?.FirstOrDefault();
                        testChargeRate?.Parameters?.ForEach(parameter =>
                        {
                            subtestParams.Add(new UIEngine.SubTestParam()
                            {
                                Name = parameter?.Name?.Trim(),
                                Value = parameter?.Value,
                            });
                        });

                        // Built after diagConsumer is set above, so it contains Charge Rate only
                        // for IDRAQ.
                        List<Diag.Helper.DIAGNOSTIC_INFO> diagnosticInfos = GetBatteryDiagnosticsFullList();

                        if (battArgs.DiagConsumer == UIEngine.DiagConsumerEnum.IDRAQ)
                        {
                            testList.Add(new TestConfig(() => BatteryChargeCheckAsync(battArgs, battResult, deviceIndex, subtestParams, cancellationToken), "Charge Rate"));
                        }
                        foreach (var i in testList)
                        {
                            // A subtest runs if no filter is set or if the filter holds its test
                            // key. For example, a filter holding only
                            // idiag.battery.test.PercentHealth leaves just the health test.
                            if (this.subTestInfos.Count > 0)
                            {
                                if (this.subTestInfos.Any(s => s.Key == "idiag.battery.test." + i.Name.Replace(" ", "")))
                                {
                                    runnableTests.Add(i);
                                }
                            }
                            else
                            {
                                runnableTests.Add(i);
                            }
                        }

                        //  Report not supported subtests
                        List<string> resultKeys = new List<string>();
                        // Any filtered key missing from the consumer's full list is reported as
                        // NotSupported, and its key joins the overall result. Requesting Charge
                        // Rate for a consumer other than IDRAQ lands here.
                        if (this.subTestInfos?.Count > 0)
                        {
                            foreach (Torritix.GalveVex.Metadata.SubTestInfo? test in this.subTestInfos)
                            {
                                if (!diagnosticInfos.Where(s => s.DiagTestKey == test.Key).Any())
                                {
                                    resultKeys.Add(BaseDiagnostic.GetMappedResultKey(ResultType.NotSupported));
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", test.Key, "NotSupported", "NotApplicable");
                                }
                            }
                        }

                        // Execute tests in parallel and Send all the subsequent Updates
                        ResultType testResult = ResultType.NotStarted;
                        // WhenAll calls each lambda in order. Percent Charge and both health tests
                        // return completed tasks, so awaiting them continues without yielding, and
                        // each of those lambdas finishes before the next starts. Charge Rate can
                        // yield while it waits on the UI engine. All lambdas write to the same
                        // progressData and testResult.
                        ResultType[]? resultTypeArray = await Task.WhenAll(runnableTests.Select(async (test, index) =>
                        {
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = test.Name;
                            progressData.TestKey = "idiag.battery.test." + test.Name.Replace(" ", "");
                            progressData.Progress = 0;
                            progressData.Result = ResultType.NotStarted;
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            progressData.Duration = null;
                            progressData.ErrorCodeDescription = null;
                            progressData.StatusCode = test.Name == "Percent Charge" ? "D0301" : test.Name == "Percent Health" ? "D0302" : "D0303";
                            progressData.REKey = ItemIdPrefix + test.Name.Replace(" ", "") + "_" + progressData.StatusCode;
                            // Announces the subtest as NotStarted, with its status code and RE
                            // key, before it runs.
                            progress?.Report(progressData.Clone());

                            // Each lambda returns the value it just stored, and those returned
                            // values, in test order, form resultTypeArray.
                            testResult = await test.Method();

                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.Progress = 100;
                            // Each finished subtest adds its share of 100 percent, split across
                            // tests, iterations and devices with truncating math. Example: 3
                            // tests, 1 iteration and 2 devices give (int)33.3 = 33, then 33 / 2 =
                            // 16 per test, so six tests reach 96 and the finally block later makes
                            // up the rest.
                            progressData.OverallProgress = (int)(100f / runnableTests.Count / battArgs.Iterations);
                            progressData.OverallProgress = _lastOverallProgressReported + progressData.OverallProgress / totalDeviceCount;
                            _lastOverallProgressReported = progressData.OverallProgress;
                            progressData.Result = testResult;
                            progressData.ResultKey = GetMappedResultKey(testResult);
                            // A passed subtest carries no description, except Percent Health for
                            // IDRAQ, which keeps its health text such as the caution message. Any
                            // other outcome carries the text the subtest wrote for its own test.
                            progressData.ErrorCodeDescription = testResult == ResultType.Passed ? diagConsumer == UIEngine.DiagConsumerEnum.IDRAQ && test.Name == "Percent Health" ? battResult.GoodPercentHealthResultString : null :
                                                                    test.Name == "Percent Charge" ? battResult.PercentChargeGTZeroResultString :
                                                                    test.Name == "Percent Health" ? battResult.GoodPercentHealthResultString :
                                                                    battResult.GoodChargeRateResultString;
                            // When the finished count equals the runnable count, this is the last
                            // subtest of the iteration. It marks the diagnostic complete if this
                            // is the last device or the total already reads 100.
                            if (runnableTests.Count == _completedSubTestsCount)
                            {
                                if (deviceIndex == totalDeviceCount || progressData.OverallProgress == 100)
                                {
                                    progressData.IsDiagnosticCompleted = true;
                                }
                            }
                            progress?.Report(progressData.Clone());
                            _log.Verbose($"Execution of {nameof(BatteryDiagnostic)}: {progressData.OverallProgress,3}% completed.");

                            return testResult;
                        }));

                        // The overall result combines the NotSupported keys collected earlier with
                        // the keys of every executed subtest, in that order.
                        List<string> testResultKeys = resultTypeArray.Select(resultType => GetMappedResultKey(resultType)).ToList();
                        foreach (string resultkey in testResultKeys)
                        {
                            resultKeys.Add(resultkey);
                        }

                        (battResult.OverallResult.ResultString, battResult.OverallResult.Result) = EvaluateOverallResult(resultKeys);
                    }
                    catch (OperationCanceledException oe) when (oe.CancellationToken == cancellationToken)
                    {
                        // Cancellation by this run's token sets deviceIndex to the last device, so
                        // the finally block can send a final completed update. Results of earlier
                        // iterations are returned, without the cancelled one.
                        deviceIndex = totalDeviceCount;
                        progressData.Result = ResultType.Cancelled;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        (battResult.OverallResult.ResultString, battResult.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                        return batteryDiagnosticResults;
                    }
                    catch (Exception exp)
                    {
                        // Any other failure marks the run as failed and sets progress to the share
                        // of devices reached, so device 2 of 4 gives 50. It then logs and
                        // rethrows. The finally block reports that progress with an Error result
                        // and the completed flag, and the exception leaves RunBatteryTestAsync, so
                        // later devices are not tested.
                        string errMsg = "An exception occurred while running battery diagnostics";
                        _hasExceptionOccured = true;
                        _lastOverallProgressReported = (int)((deviceIndex * 1d / totalDeviceCount) * 100d);
                        progressData.Result = ResultType.Error;
                        progressData.ErrorCodeDescription = $"{errMsg}: {exp.Message}";
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        (battResult.OverallResult.ResultString, battResult.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                        _log.Error(ErrorMessage).Debug(exp, $"GetDiagnosticResultsAsync: {errMsg}.");
                        throw;
                    }
                    // Only iterations that finish without an exception are added.
                    batteryDiagnosticResults.Add(battResult);
                }
            }
            finally
            {
                // After the last device, a run without exceptions that stopped short of 100
                // percent through truncation is topped up to 100 and marked complete.
                if (deviceIndex == totalDeviceCount)
                {
                    if (progressData.OverallProgress != 100 && !_hasExceptionOccured)
                    {
                        progressData.IsDiagnosticCompleted = true;
                        progressData.OverallProgress = 100;
                        progress?.Report(progressData.Clone());
                    }
                }
                // After an exception, a final Error update is sent at the progress captured in the
                // catch block.
                if (_hasExceptionOccured)
                {
                    progressData.OverallProgress = _lastOverallProgressReported;
                    progressData.Result = ResultType.Error;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    progressData.IsDiagnosticCompleted = true;
                    progress?.Report(progressData.Clone());
                }

                _log.Info($"{nameof(BatteryDiagnostic)}: Completed execution: {progressData.OverallProgress}% done with result {progressData.ResultKey}");
            }
            return batteryDiagnosticResults;
        }

        /// <summary>
        /// Verifies if the System Battery Percentage Charge is greater then Zero. May indicate connectivity to battery
        /// </summary>
        /// <param name="result">The battery diagnostic result</param>
        private Task<ResultType> PercentChargeGTZeroAsync(BatteryDiagnosticArguments arguments, BatteryDiagnosticResult result, CancellationToken cancellationToken)
        {
            // Reads the relative state of charge from the active back end. A charge of 0 fails
            // with the less-than-or-equal text, while 37 passes. Any exception makes the result
            // Error, with the message prefixed by CPS Failed. The run flag and completed count are
            // updated on every path, and the returned task is already complete.
            result.PercentChargeGTZero = false;
            int currentCharge = 0;
            ResultType resultType = ResultType.NotStarted;
            try
            {
                if (_isWarlockARMCPU)
                {
                    WinBattery batt = GetWinBatteryUnderTest();
                    currentCharge = _winApi.GetRelativeStateOfCharge(batt.BatteryUniqueID);
                }
                else
                {
                    currentCharge = GetIBatteryUnderTest().GetRelativeStateOfCharge();
                }
                _log.Debug($"{nameof(BatteryDiagnostic)}: battery relative state of charge {currentCharge} ");
                result.PercentChargeGTZero = currentCharge > 0;
                result.PercentChargeGTZeroResultString = (bool)result.PercentChargeGTZero ? $"Passed: Charge {currentCharge} was greater than 0" : $"Failed: Charge {currentCharge} was less than or equal to 0";
                resultType = (bool)result.PercentChargeGTZero ? ResultType.Passed : ResultType.Failed;
            }
            catch (Exception exp)
            {
                result.PercentChargeGTZero = false;
                result.PercentChargeGTZeroResultString = "CPS Failed: " + exp.Message;
                _log.Error(ErrorMessage).Debug(exp, $"GetDiagnosticResultsAsync: An exception occurred while running battery diagnostics.");
                resultType = ResultType.Error;
            }
            result.PercentChargeGTZeroRun = true;
            _completedSubTestsCount++;
            return Task.FromResult(resultType);
        }

        /// <summary>
        /// Health bands used by both health tests: Good from 65 percent, Caution 51 to 64, Warning
        /// 26 to 50, Bad below 26.
        /// </summary>
        private enum PercentHealthLevel
        {
            Good = 1,
            Caution = 2,
            Warning = 3,
            Bad = 4
        }

        /// <summary>
        /// Subtype found from the permanent-failure bits of the manufacturer-access word; NonExist
        /// means none was detected.
        /// </summary>
        private enum PermanentFailure
        {
            NonExist = 1,
            HardwareFuseBlow = 2,
            CellImbalance = 3,
            OverVoltage = 4,
            FET = 5
        }

        /// <summary>
        /// Subtype found from the soft-failure bits; NonExist means none was detected, and the
        /// capacity check tests for it to decide whether to write its own text.
        /// </summary>
        private enum SoftFailure
        {
            NonExist = 1,
            OverCurrentOnCharge = 2,
            OverCurrentOnDischarge = 3,
            OverHeatDuringDischarge = 4,
            OverHeatAtStartOfCharge = 5,
            OverHeatWhileCharging = 6
        }

        /// <summary>
        /// Verifies if the battery charge is good
        /// </summary>
        /// <param name="battery">The battery.</param>
        /// <param name="result">The battery diagnostic result</param>
        private Task<ResultType> GoodPercentHealthAsync(IBattery battery, BatteryDiagnosticArguments arguments, BatteryDiagnosticResult result, CancellationToken cancellationToken)
        {
            // Platform-services health test. The manufacturer-access word is checked first: a
            // permanent failure fails the test and skips the capacity check. Otherwise soft
            // failures are checked, then capacity health, and a soft failure keeps its Warning and
            // text unless health is Bad. If reading the word throws NotImplementedException, only
            // the capacity check runs. Any other exception, including the unknown-subtype throws
            // below, gives Error with CPS Failed text.
            PercentHealthLevel health = PercentHealthLevel.Bad;
            PermanentFailure permanentFailure = PermanentFailure.NonExist;
            SoftFailure softFailure = SoftFailure.NonExist;
            ResultType resultType = ResultType.NotStarted;
            void DetectPermanentFailure(uint batteryManufacturerAccess)
            {
                // Acts only when the category bits equal the permanent-failure value; otherwise
                // permanentFailure stays NonExist and the soft and capacity checks follow.
                if ((batteryManufacturerAccess & FAILURE_MASK) == PERMENENT_FAILURE)
                {
                    permanentFailure = (batteryManufacturerAccess & PERMENANT_FAILURE_TYPE_MASK) switch
                    {
                        HARDWARE_FUSE_BLOW => PermanentFailure.HardwareFuseBlow,
                        CELL_IMBALANCE => PermanentFailure.CellImbalance,
                        OVER_VOLTAGE => PermanentFailure.OverVoltage,
                        FET => PermanentFailure.FET,
                        _ => throw new InvalidOperationException($"Unknown permanent failure: {batteryManufacturerAccess}"),
                    };

                    result.GoodPercentHealthResultString = permanentFailure switch
                    {
                        PermanentFailure.HardwareFuseBlow => "Failed: battery permanent failure found - Hardware Fuse Blow",
                        PermanentFailure.CellImbalance => "Failed: battery permanent failure found - Cell Imbalance Failure",
                        PermanentFailure.OverVoltage => "Failed: battery permanent failure found - Over Voltage Failure",
                        PermanentFailure.FET => "Failed: battery permanent failure found - FET Failure",
                        _ => throw new InvalidOperationException($"Unknown permanent failure: {batteryManufacturerAccess}"),
                    };
                    _log.Debug($"BatteryDiagnostic: " + result.GoodPercentHealthResultString);

                    resultType = ResultType.Failed;
                }
            }

            void DetectSoftFailure(uint batteryManufacturerAccess)
            {
                // Over-current and over-heat are tested one after the other, but a word matches at
                // most one, since both compare the same masked category bits.
                if ((batteryManufacturerAccess & FAILURE_MASK) == OVER_CURRENT)
                {
                    softFailure = (batteryManufacturerAccess & SOFT_FAILURE_TYPE_MASK) switch
                    {
                        OVER_CURRENT_ON_CHARGE => SoftFailure.OverCurrentOnCharge,
                        OVER_CURRENT_ON_DISCHARGE => SoftFailure.OverCurrentOnDischarge,
                        _ => throw new InvalidOperationException($"Unknown over current failure: {batteryManufacturerAccess}"),
                    };
                    result.GoodPercentHealthResultString = softFailure switch
                    {
                        SoftFailure.OverCurrentOnCharge => "Warning: battery soft failure found - Over Current On Charge",
                        SoftFailure.OverCurrentOnDischarge => "Warning: battery soft failure found - Over Current On Discharge",
                        _ => throw new InvalidOperationException($"Unknown over current failure: {batteryManufacturerAccess}"),
                    };
                    _log.Debug($"BatteryDiagnostic: " + result.GoodPercentHealthResultString);

                    resultType = ResultType.Warning;
                }

                // Example: 0x5B00 gives category 0x0B00 and subtype 0x5000, over heat at start of
                // charge, with a Warning result.
                if ((batteryManufacturerAccess & FAILURE_MASK) == OVER_HEAT)
                {
                    softFailure = (batteryManufacturerAccess & SOFT_FAILURE_TYPE_MASK) switch
                    {
                        OVER_HEAT_AT_START_OF_CHARGE => SoftFailure.OverHeatAtStartOfCharge,
                        OVER_HEAT_WHILE_CHARGING => SoftFailure.OverHeatWhileCharging,
                        OVER_HEAT_DURING_DISCHARGE => SoftFailure.OverHeatDuringDischarge,
                        _ => throw new InvalidOperationException($"Unknown over heat failure: {batteryManufacturerAccess}"),
                    };
                    result.GoodPercentHealthResultString = softFailure switch
                    {
                        SoftFailure.OverHeatDuringDischarge => "Warning: battery soft failure found - Over Heat During Discharge",
                        SoftFailure.OverHeatAtStartOfCharge => "Warning: battery soft failure found - Over Heat At Start Of Charge",
                        SoftFailure.OverHeatWhileCharging => "Warning: battery soft failure found - Over Heat While Charging",
                        _ => throw new InvalidOperationException($"Unknown over heat failure: {batteryManufacturerAccess}"),
                    };

                    resultType = ResultType.Warning;
                }
            }

            void RunPercentHealthTest()
            {
                // Health is full-charge capacity as a truncated percent of design capacity.
                // Against a design of 50000: 45000 gives 90 (Good), 30000 gives 60 (Caution),
                // 20000 gives 40 (Warning) and 10000 gives 20 (Bad).
                int fullChargeCapacity = battery.GetFullChargeCapacity();
                int designCapacity = battery.GetDesignCapacity();
                var healthPercentage = (uint)(100.0 * fullChargeCapacity / designCapacity);
                _log.Debug($"{nameof(BatteryDiagnostic)}: battery fullchargecapacity {fullChargeCapacity} designcapacity {designCapacity} health percentage {healthPercentage}");
                // GoodPercentHealth is true only from 65 percent, so a Caution result passes while
                // this flag stays false.
                result.GoodPercentHealth = healthPercentage >= 65;
                health = healthPercentage >= 65 ? PercentHealthLevel.Good : healthPercentage >= 51 ? PercentHealthLevel.Caution : healthPercentage >= 26 ? PercentHealthLevel.Warning : PercentHealthLevel.Bad;
                if (softFailure == (SoftFailure.NonExist))
                {
                    result.GoodPercentHealthResultString = health switch
                    {
                        PercentHealthLevel.Good => $"Passed: Percent health {healthPercentage} was greater than or equal to 65%",
                        PercentHealthLevel.Caution => $"Passed: Percent health {healthPercentage} was between 51% and 64%",
                        PercentHealthLevel.Warning => $"Warning: Percent health {healthPercentage} was between 26% and 50%",
                        PercentHealthLevel.Bad => $"Failed: Percent health {healthPercentage} was less than 25%",
                        _ => throw new InvalidOperationException($"Unknown percent health level: {health}"),
                    };
                    // Warning-band health counts as Passed for the IDRAQ consumer and as Warning
                    // for others; Good and Caution both pass.
                    resultType = health switch
                    {
                        PercentHealthLevel.Good or PercentHealthLevel.Caution => ResultType.Passed,
                        PercentHealthLevel.Warning => diagConsumer == UIEngine.DiagConsumerEnum.IDRAQ ? ResultType.Passed : ResultType.Warning,
                        PercentHealthLevel.Bad => ResultType.Failed,
                        _ => ResultType.Error,
                    };
                }
                else
                {
                    // With a soft failure present, its Warning and text stand for Good, Caution
                    // and Warning health. Only Bad health overrides them with a Failed result.
                    result.GoodPercentHealthResultString = health switch
                    {
                        PercentHealthLevel.Good => result.GoodPercentHealthResultString,
                        PercentHealthLevel.Caution => result.GoodPercentHealthResultString,
                        PercentHealthLevel.Warning => result.GoodPercentHealthResultString,
                        PercentHealthLevel.Bad => $"Failed: Percent health {healthPercentage} was less than 26%",
                        _ => throw new InvalidOperationException($"Unknown percent health level: {health}"),
                    };
                    resultType = health switch
                    {
                        PercentHealthLevel.Good => resultType,
                        PercentHealthLevel.Caution => resultType,
                        PercentHealthLevel.Warning => resultType,
                        PercentHealthLevel.Bad => ResultType.Failed,
                        _ => ResultType.Error,
                    };
                }
            }

            try
            {
                try
                {
                    // Reading the word can throw NotImplementedException, which is caught below to
                    // fall back to the capacity check alone.
                    uint manufacturerAccess = battery.GetManufacturerAccess();

                    DetectPermanentFailure(manufacturerAccess);

                    if (permanentFailure == PermanentFailure.NonExist)
                    {
                        DetectSoftFailure(manufacturerAccess);

                        RunPercentHealthTest();
                    }
                }
                catch (NotImplementedException)
                {
                    _log.Debug("Battery Manufacturer Access data is not available.");

                    RunPercentHealthTest();
                }
            }
            catch (Exception exp)
            {
                result.GoodPercentHealthResultString = "CPS Failed: " + exp.Message;
                resultType = ResultType.Error;
                _log.Error(ErrorMessage).Debug(exp, $"GetDiagnosticResultsAsync: An exception occurred while running battery diagnostics.");
            }
            // Set on every path, including errors, as is the completed count.
            result.GoodPercentHealthRun = true;
            _completedSubTestsCount++;
            return Task.FromResult(resultType);
        }

        /// <summary>
        /// ARM-path health test, using the same bands and result mapping as the platform-services
        /// version. Capacities come from the Windows battery's properties, and there are no
        /// manufacturer-access checks. Errors give an Error result with text prefixed by Health
        /// check Failed.
        /// </summary>
        private Task<ResultType> Win32PercentHealthAsync(WinBattery battery, BatteryDiagnosticArguments arguments, BatteryDiagnosticResult result, CancellationToken cancellationToken)
        {
            PercentHealthLevel health = PercentHealthLevel.Bad;
            ResultType resultType = ResultType.NotStarted;

            try
            {
                int fullChargeCapacity = battery.FullChargedCapacity;
                int designCapacity = battery.DesignCapacity;
                uint healthPercentage = (uint)(100.0 * fullChargeCapacity / designCapacity);
                _log.Debug($"{nameof(BatteryDiagnostic)}: battery fullchargecapacity {fullChargeCapacity} designcapacity {designCapacity} health percentage {healthPercentage}");
                result.GoodPercentHealth = healthPercentage >= 65;
                health = healthPercentage >= 65 ? PercentHealthLevel.Good : healthPercentage >= 51 ? PercentHealthLevel.Caution : healthPercentage >= 26 ? PercentHealthLevel.Warning : PercentHealthLevel.Bad;
                result.GoodPercentHealthResultString = health switch
                {
                    PercentHealthLevel.Good => $"Passed: Percent health {healthPercentage} was greater than or equal to 65%",
                    PercentHealthLevel.Caution => $"Passed: Percent health {healthPercentage} was between 51% and 64%",
                    PercentHealthLevel.Warning => $"Warning: Percent health {healthPercentage} was between 26% and 50%",
                    PercentHealthLevel.Bad => $"Failed: Percent health {healthPercentage} was less than 25%",
                    _ => throw new InvalidOperationException($"Unknown percent health level: {health}"),
                };
                resultType = health switch
                {
                    PercentHealthLevel.Good or PercentHealthLevel.Caution => ResultType.Passed,
                    PercentHealthLevel.Warning => diagConsumer == UIEngine.DiagConsumerEnum.IDRAQ ? ResultType.Passed : ResultType.Warning,
                    PercentHealthLevel.Bad => ResultType.Failed,
                    _ => ResultType.Error,
                };
            }
            catch (Exception exp)
            {
                result.GoodPercentHealthResultString = "Health check Failed: " + exp.Message;
                resultType = ResultType.Error;
                _log.Error(ErrorMessage).Debug(exp, $"GetDiagnosticResultsAsync: An exception occurred while running battery diagnostics.");
            }
            result.GoodPercentHealthRun = true;
            _completedSubTestsCount++;
            return Task.FromResult(resultType);
        }

        /// <summary>
        /// The UI engine runs Charge Rate. With a proxy set, it starts the power test for this
        /// device index and polls the status once a second until it is non-empty. Passed, Failed,
        /// TimedOut and InternalError map to matching result types and Aborted maps to Cancelled;
        /// any other status leaves NotStarted. Without a proxy nothing runs and the result stays
        /// NotStarted, but the completed count still rises.
        /// </summary>
        private async Task<ResultType> BatteryChargeCheckAsync(BatteryDiagnosticArguments arguments, BatteryDiagnosticResult result, int deviceIndex, List<UIEngine.SubTestParam> subtestParams, CancellationToken cancellationToken)
        {
            ResultType resultType = ResultType.NotStarted;
            string batteryChargeResult = string.Empty;
            result.GoodChargeRateResultString = string.Empty;
            if (_uiEngineInterfaceProxy != null)
            {
                await _uiEngineInterfaceProxy.InvokeUI(IdmName, (UInt16)UIEngine.IDMProcessType.PowerTests, deviceIndex.ToString(), subtestParams, cancellationToken);
                while (batteryChargeResult == string.Empty)
                {
                    // Sleep for 1 second before fetching the result.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    batteryChargeResult = await _uiEngineInterfaceProxy.GetTestStatus();
                }
                _log.Debug("Battery Charge Rate Result: " + batteryChargeResult);
                switch (batteryChargeResult)
                {
                    case "Passed":
                        resultType = ResultType.Passed;
                        break;
                    case "Failed":
                        // On failure, the engine's error codes are joined with commas, so codes E1
                        // and E2 become E1,E2, and that text becomes the progress description.
                        List<string> testErrorCodesList = await _uiEngineInterfaceProxy.GetTestErrorCodes();
                        result.GoodChargeRateResultString = string.Join(',', testErrorCodesList);
                        resultType = ResultType.Failed;
                        break;
                    case "Aborted":
                        resultType = ResultType.Cancelled;
                        break;
                    case "TimedOut":
                        resultType = ResultType.Timedout;
                        break;
                    case "InternalError":
                        resultType = ResultType.Error;
                        break;
                    default:
                        break;
                }
            }
            _completedSubTestsCount++;
            return resultType;
        }
    }
}
