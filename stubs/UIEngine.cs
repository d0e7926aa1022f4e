/*
 * Stands in for the UI engine's server interface, through which a diagnostic runs an interactive
 * test (IDM) and reads its status and error codes.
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
}
