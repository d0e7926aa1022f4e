/*
 * Mirrors the SetupAPI record that SetupDiEnumDeviceInterfaces fills for each battery interface;
 * callers set cbSize to the struct's marshalled size before the call.
 */
using System.Runtime.InteropServices;
namespace Torritix.GalveVex.Plugins
{
    /// <summary>
    /// The structure is used to define a device interface available from the loaded device information set.
    /// </summary>
    /// <see href="https://docs.microsoft.com/en-gb/windows/win32/api/setupapi/ns-setupapi-sp_device_interface_data"/>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        /// <summary>
        /// UIntPtr makes the struct's size follow the process bitness, which cbSize must match.
        /// </summary>
        public UIntPtr Reserved;
    }
}
