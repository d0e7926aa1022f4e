/*
 * Stands in for WMI and System.Management, whose served package throws PlatformNotSupportedException
 * off Windows: a ManagementObject is a bag of named property values, and the instances of each
 * namespace and class are held in memory, where the host adds them.
 */
namespace System.Management
{
    public class ManagementObject(IReadOnlyDictionary<string, object?> properties)
    {
        private static readonly List<(string Namespace, string ClassName, ManagementObject Instance)> _instances = [];

        public object? this[string propertyName] => properties.TryGetValue(propertyName, out object? value)
            ? value
            : throw new ManagementException($"Not found: {propertyName}");

        public static void Add(string wmiNamespace, string className, ManagementObject instance)
        {
            lock (_instances)
            {
                _instances.Add((wmiNamespace, className, instance));
            }
        }

        public static void Clear()
        {
            lock (_instances)
            {
                _instances.Clear();
            }
        }

        /// <summary>
        /// The instances of a class, namespace and class name matched case-insensitively as WMI does.
        /// </summary>
        public static List<ManagementObject> Instances(string wmiNamespace, string className)
        {
            lock (_instances)
            {
                return _instances.Where(i => string.Equals(i.Namespace, wmiNamespace, StringComparison.OrdinalIgnoreCase)
                                             && string.Equals(i.ClassName, className, StringComparison.OrdinalIgnoreCase))
                                 .Select(i => i.Instance).ToList();
            }
        }
    }

    public class ManagementException(string message) : Exception(message);
}
