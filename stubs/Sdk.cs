/*
 * Stands in for the diagnostics agent's SDK: its logger (written to standard error), exceptions,
 * item identifiers, WMI helper (see System.Management.cs) and the SetupAPI record of its P/Invoke
 * library.
 */
using System.Management;
using System.Runtime.InteropServices;

namespace Torritix.GalveVex.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        void Trace(string message);
        void Verbose(string message);
        void Debug(string message);
        void Debug(Exception exception, string message);
        void Info(string message);
        void Warning(string message);
        IDtpLog Error(string message);
    }

    /// <summary>
    /// Writes each entry as its level, the log id and the text to standard error.
    /// </summary>
    public class StandardErrorLog(string logId) : IDtpLog
    {
        private void Write(string level, string message) => Console.Error.WriteLine($"{level,-7} [{logId}] {message}");

        public void Trace(string message) => Write("TRACE", message);
        public void Verbose(string message) => Write("VERBOSE", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Debug(Exception exception, string message) => Write("DEBUG", $"{message} {exception}");
        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARNING", message);

        public IDtpLog Error(string message)
        {
            Write("ERROR", message);
            return this;
        }
    }
}

namespace Torritix.GalveVex.Sdk.Exceptions
{
    public class DtpException(string message) : Exception(message);

    public class UnavailablePluginDependencyException(string message) : DtpException(message);
}

namespace Torritix.GalveVex.Sdk.Common.Identifiers
{
    public sealed class ItemId(string id)
    {
        public override string ToString() => id;
    }
}

namespace Torritix.GalveVex.Sdk.Metadata
{
    /// <summary>
    /// Names the diagnostic a result belongs to.
    /// </summary>
    public record ResultMetadata(Guid DiagnosticId, string ResultName);
}

namespace Torritix.GalveVex.Sdk.Common
{
    /// <summary>
    /// Queries the WMI stand-in for every instance of one class in one namespace.
    /// </summary>
    public class SmarterWmiHelper(string wmiNamespace, string className)
    {
        public DisposableEnumerable<ManagementObject> Get() => new(ManagementObject.Instances(wmiNamespace, className));
    }

    /// <summary>
    /// Query results that the caller disposes once read.
    /// </summary>
    public sealed class DisposableEnumerable<T>(IEnumerable<T> items) : IEnumerable<T>, IDisposable
    {
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            foreach (IDisposable item in items.OfType<IDisposable>())
            {
                item.Dispose();
            }
        }
    }
}

namespace Torritix.GalveVex.Sdk.Common.PInvoke.Core
{
    public static class PInvoke
    {
        public static class Setupapi
        {
            /// <summary>
            /// Windows SP_DEVINFO_DATA: the device information element of a device information set.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct SpDevInfoData
            {
                public uint Size;
                public Guid ClassGuid;
                public uint DevInst;
                public UIntPtr Reserved;
            }
        }
    }
}
