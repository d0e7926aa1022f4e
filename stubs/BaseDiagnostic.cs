/*
 * Stands in for the agent SDK's diagnostic plug-in base classes: result keys and the overall
 * result, device selection, the common progress updates, the platform check, and the one call
 * through which the host runs a plug-in's [DiagnosticMethod].
 */
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.GalveVex.Common;
using Torritix.GalveVex.DiagnosticResults;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.GalveVex.Common.Utilities.BaseClasses
{
    public abstract class BaseDiagnostic
    {
        /// <summary>
        /// Marks the method that runs the diagnostic.
        /// </summary>
        [AttributeUsage(AttributeTargets.Method)]
        public class DiagnosticMethodAttribute : Attribute;

        /// <summary>
        /// The overall result is the first of these that any sub-test gave.
        /// </summary>
        private static readonly ResultType[] Severity =
        [
            ResultType.Error, ResultType.Failed, ResultType.Timedout, ResultType.Cancelled, ResultType.Warning,
            ResultType.NotStarted, ResultType.InProgress, ResultType.Passed, ResultType.NotSupported
        ];

        public static string GetMappedResultKey(ResultType resultType) => $"idiag.result.{resultType}";

        protected (string, ResultType) EvaluateOverallResult(List<string> resultKeys)
        {
            ResultType overall = Severity.FirstOrDefault(r => resultKeys.Contains(GetMappedResultKey(r)), ResultType.NotStarted);
            return (GetMappedResultKey(overall), overall);
        }
    }

    public abstract class BaseDiagnosticPlugin : BaseDiagnostic
    {
        protected IDtpLog _log;
        protected IAgent _agent = null!;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new StandardErrorLog(logId);
            DiagnosticId = diagnosticId;
        }

        public Guid DiagnosticId { get; }

        public abstract void OnStart();

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        /// <summary>
        /// Runs the plug-in's [DiagnosticMethod] on the selected items (all of them when none is
        /// selected).
        /// </summary>
        public async Task<T> RunDiagnosticAsync<T>(List<string> itemIds, object arguments, IProgress<ProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            MethodInfo method = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                         .Single(m => m.IsDefined(typeof(DiagnosticMethodAttribute)));
            return await (Task<T>)method.Invoke(this, [itemIds, arguments, progress, cancellationToken])!;
        }

        /// <summary>
        /// Pairs each selected id (every available one when none is selected) with whether a device
        /// has it and whether it was selected; reports when there is no device at all.
        /// </summary>
        protected IEnumerable<(string id, bool valid, bool selected)> GetDeviceStatus(List<string>? availableIds, List<string>? selectedIds, IProgress<ProgressUpdate>? progress, string testName, string testKey)
        {
            if (availableIds == null || availableIds.Count == 0)
            {
                SendNoDeviceProgressUpdate(progress, testName, testKey, string.Empty, 100);
                return [];
            }
            if (selectedIds == null || selectedIds.Count == 0)
            {
                return availableIds.Select(id => (id, true, false)).ToList();
            }
            return selectedIds.Select(id => (id, availableIds.Contains(id, StringComparer.OrdinalIgnoreCase), true)).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate>? progress, string testName, string testKey, string deviceId, int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                DeviceId = deviceId,
                TestName = testName,
                TestKey = testKey,
                Progress = 100,
                OverallProgress = overallProgress,
                Result = ResultType.Error,
                ResultKey = GetMappedResultKey(ResultType.Error),
                ErrorCodeDescription = $"No device found with id '{deviceId}'",
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                IsDiagnosticCompleted = overallProgress >= 100,
            });
        }

        protected void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate>? progress, string testName, string testKey, string result, string description)
        {
            ResultType resultType = System.Enum.Parse<ResultType>(result);
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                Progress = 100,
                Result = resultType,
                ResultKey = GetMappedResultKey(resultType),
                ErrorCodeDescription = description,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
            });
        }

        /// <summary>
        /// True where the SMBIOS system manufacturer (type 1, offset 0x04) is Torritix.
        /// </summary>
        protected bool IsTorritixPlatform()
        {
            SmBios? smBios = _agent.PluginManager.FindPluginsByType<ICommonPlatformServices>(PluginResolution.Default).FirstOrDefault()?.SmBiosInstance;
            SmBiosStructure? system = smBios?.GetStructsByType(SupportedStructureTypes.SystemInformation).FirstOrDefault();
            string? manufacturer = system == null ? null : smBios!.GetValueByOffset<string>(system, 0x04, 1);
            return manufacturer?.Contains("Torritix", StringComparison.OrdinalIgnoreCase) == true;
        }
    }
}

namespace Torritix.GalveVex.Diagnostics.Common
{
    /// <summary>
    /// One result of a diagnostic, for one item.
    /// </summary>
    public record DiagnosticsDatatypeItem<T>(T Data, string ItemId, DateTimeOffset CollectionTime);
}
