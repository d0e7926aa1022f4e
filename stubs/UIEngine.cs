/*
 * Stands in for the UI engine (a host program, plain) and its server interface, through which a
 * diagnostic runs an interactive test (IDM) and reads its status and error codes. The stand-in
 * keeps each request and answers with the status and error codes it is given.
 */
namespace Torritix.GalveVex.Plugins.UIEngine
{
    public enum DiagConsumerEnum
    {
        Default,
        IDRAQ
    }

    public enum IDMProcessType : ushort
    {
        PowerTests = 1
    }

    public class SubTestParam
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    public interface uiEngineServerInterfaces
    {
        Task InvokeUI(string idmName, ushort processType, string deviceIndex, List<SubTestParam> parameters, CancellationToken cancellationToken);
        Task<string> GetTestStatus();
        Task<List<string>> GetTestErrorCodes();
    }

    public class UiEngine(string status, List<string> errorCodes) : uiEngineServerInterfaces
    {
        public List<(string IdmName, ushort ProcessType, string DeviceIndex, List<SubTestParam> Parameters)> Requests { get; } = [];

        public Task InvokeUI(string idmName, ushort processType, string deviceIndex, List<SubTestParam> parameters, CancellationToken cancellationToken)
        {
            lock (Requests)
            {
                Requests.Add((idmName, processType, deviceIndex, parameters));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Empty until a test was invoked.
        /// </summary>
        public Task<string> GetTestStatus()
        {
            lock (Requests)
            {
                return Task.FromResult(Requests.Count > 0 ? status : string.Empty);
            }
        }

        public Task<List<string>> GetTestErrorCodes() => Task.FromResult(errorCodes);
    }
}
