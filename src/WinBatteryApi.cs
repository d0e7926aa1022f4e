/*
 * Reads battery data in two independent ways. EnumerateBatteries walks the battery device
 * interfaces through SetupAPI and opens each one's device path. It then sends the battery driver a
 * tag query followed by two information queries, first the unique ID and then capacities and cycle
 * count, and builds one WinBattery for each device that answers all three.
 * GetRelativeStateOfCharge instead asks WMI's Win32_Battery class for the remaining-charge
 * percentage of the battery whose DeviceID matches the given ID. The two paths share only the
 * logger, and the interop declarations serve the first path alone.
 */
using Torritix.GalveVex.Sdk.Common;
using Torritix.GalveVex.Sdk.Exceptions;
using Torritix.GalveVex.Sdk.Common.PInvoke.Core;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System.Management;
using System.Runtime.InteropServices;

namespace Torritix.GalveVex.Plugins
{
    public class WinBatteryApi
    {
        // Battery device class GUID
        private readonly Guid GUID_DEVCLASS_BATTERY = new Guid(0x72631e54, 0x78a4, 0x11d0, 0xbc, 0xf7, 0x00, 0xaa, 0x00, 0xb7, 0xb3, 0x2a);

        /// <summary>
        /// The tag query must succeed first, because every information query carries the tag it
        /// returns.
        /// </summary>
        public const int IOCTL_BATTERY_QUERY_TAG = 0x00294040;
        public const int IOCTL_BATTERY_QUERY_INFORMATION = 0x00294044;

        /// <summary>
        /// Byte size of the unique-ID output buffer; 256 bytes hold at most 127 UTF-16 characters
        /// plus a terminator.
        /// </summary>
        public const uint MAX_BUFFER_SIZE = 256;

        /// <summary>
        /// Combined with DIGCF_DEVICEINTERFACE, so that only devices currently present are listed,
        /// and as device interfaces rather than device nodes.
        /// </summary>
        private const int DIGCF_PRESENT = 2;

        private const int DIGCF_DEVICEINTERFACE = 16;

        private readonly IDtpLog _log;

        /// <summary>
        /// Returns false once memberIndex passes the last interface, which ends the loop in
        /// EnumerateBatteries.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr hDevInfo,
            IntPtr devInfo,
            ref Guid interfaceClassGuid,
            int memberIndex,
            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData
         );

        /// <summary>
        /// Returns a device information set handle, or INVALID_HANDLE_VALUE (-1) on failure.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr SetupDiGetClassDevs(
            ref Guid classGuid,
            [MarshalAs(UnmanagedType.LPTStr)] string? enumerator,
            IntPtr hwndParent,
            uint flags
        );

        /// <summary>
        /// Declared with no CharSet, so it binds to the ANSI entry point; this is why the device
        /// path is later read with PtrToStringAnsi.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        protected static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr lpDeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA oInterfaceData,
            IntPtr lpDeviceInterfaceDetailData,
            uint nDeviceInterfaceDetailDataSize,
            out uint nRequiredSize,
            ref PInvoke.Setupapi.SpDevInfoData lpDeviceInfoData
        );

        /// <summary>
        /// With CharSet.Auto on .NET 8 the file name is marshalled as UTF-16; on failure it returns
        /// INVALID_HANDLE_VALUE (-1).
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern IntPtr CreateFile(
            string filename,
            [MarshalAs(UnmanagedType.U4)] FileAccess desiredAccess,
            [MarshalAs(UnmanagedType.U4)] FileShare shareMode,
            IntPtr securityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
            [MarshalAs(UnmanagedType.U4)] FILE_ATTRIBUTES flags,
            IntPtr template
        );

        /// <summary>
        /// Closes a battery device handle from CreateFile.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Frees the device information set from SetupDiGetClassDevs.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr hDevInfo);

        /// <summary>
        /// Overload for the tag query, where the input and the output are each a single 32-bit
        /// value passed by reference.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern bool DeviceIoControl(
            IntPtr handle,
            uint controlCode,
            ref uint inBuffer,
            uint inBufferSize,
            ref uint outBuffer,
            uint outBufferSize,
            out uint bytesReturned,
            IntPtr overlapped
        );

        /// <summary>
        /// Overload for information queries, where the caller passes unmanaged buffers from
        /// AllocHGlobal together with their byte sizes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern bool DeviceIoControl(
            IntPtr handle,
            uint controlCode,
            [In] IntPtr inBuffer,
            uint inBufferSize,
            [Out] IntPtr outBuffer,
            uint outBufferSize,
            out uint bytesReturned,
            IntPtr overlapped
        );

        /// <summary>
        /// Each Win32_Battery instance in this namespace carries the DeviceID and
        /// EstimatedChargeRemaining values that GetRelativeStateOfCharge reads.
        /// </summary>
        internal const string RootCimv2Namespace = @"ROOT\CIMV2";

        internal const string Win32BatteryClass = "Win32_Battery";

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="log">flowLog file</param>
        public WinBatteryApi(IDtpLog log)
        {
            this._log = log;
        }

        /// <summary>
        /// Get battery information.
        /// </summary>
        /// <returns>Battery information</returns>
        public List<WinBattery> EnumerateBatteries()
        {
            // Copied to a local because the P/Invoke calls take the GUID by ref, and a readonly
            // field can't be passed that way outside a constructor.
            Guid batteryClassGuid = this.GUID_DEVCLASS_BATTERY;
            int batteryDevIndex = 0;
            IntPtr ptrInBuf = IntPtr.Zero;
            IntPtr ptrOutBuf = IntPtr.Zero;

            List<WinBattery> batteries = new List<WinBattery>();

            IntPtr hDevInfo = SetupDiGetClassDevs(ref batteryClassGuid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            // Any handle other than INVALID_HANDLE_VALUE is taken as a usable device information
            // set.
            if (hDevInfo.ToInt64() != -1L ||
                hDevInfo.ToInt32() != -1)
            {
                SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                // cbSize must hold the marshalled size before enumeration; the same instance is
                // reused for every index.
                deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(deviceInterfaceData);

                // Walks the interfaces by index, starting at 0.
                while (SetupDiEnumDeviceInterfaces(
                    hDevInfo, IntPtr.Zero, ref batteryClassGuid, batteryDevIndex, ref deviceInterfaceData))
                {
                    uint neededSize = 0;
                    PInvoke.Setupapi.SpDevInfoData devInfo = new PInvoke.Setupapi.SpDevInfoData();
                    devInfo.Size = (uint)Marshal.SizeOf(devInfo);

                    // The first call passes a null buffer of size 0 only to learn neededSize; it
                    // is expected to fail, and its result is not used.
                    SetupDiGetDeviceInterfaceDetail(
                        hDevInfo,
                        ref deviceInterfaceData,
                        IntPtr.Zero,
                        0,
                        out neededSize,
                        ref devInfo
                        );

                    // Only the size-probe error ERROR_INSUFFICIENT_BUFFER leads on; any other
                    // error breaks out of the loop, so later batteries are not tried.
                    if ((int)WIN32_ERROR_CODES.ERROR_INSUFFICIENT_BUFFER == Marshal.GetLastWin32Error())
                    {
                        IntPtr detDataBuffer = IntPtr.Zero;

                        // This is the value the API expects in the first DWORD of the detail
                        // structure, not the buffer length: 8 in a 64-bit process, otherwise 4
                        // plus the one-byte character of the ANSI entry point.
                        int cbSize = sizeof(byte);
                        if (IntPtr.Size == 8)
                        {
                            cbSize = 8;
                        }
                        else
                        {
                            cbSize += 4;
                        }

                        // Allocates neededSize plus cbSize bytes, then writes cbSize into the
                        // header at offset 0.
                        detDataBuffer = Marshal.AllocHGlobal((int)neededSize + cbSize);
                        Marshal.WriteInt32(detDataBuffer, cbSize);

                        // On success the device path starts at byte offset 4, right after the
                        // cbSize DWORD, and is read as ANSI to match the entry point.
                        if (SetupDiGetDeviceInterfaceDetail(
                        hDevInfo,
                        ref deviceInterfaceData,
                        detDataBuffer,
                        neededSize,
                        out neededSize,
                        ref devInfo
                        ))
                        {
                            // Get a handle to battery device
                            IntPtr batteryDevHandle = CreateFile(
                            Marshal.PtrToStringAnsi(new IntPtr(detDataBuffer.ToInt64() + 4)),
                            FileAccess.ReadWrite,
                            FileShare.ReadWrite,
                            IntPtr.Zero,
                            FileMode.Open,
                            FILE_ATTRIBUTES.Normal,
                            IntPtr.Zero);
                            Marshal.FreeHGlobal(detDataBuffer);

                            // Checks the handle against INVALID_HANDLE_VALUE (-1) before any
                            // driver query.
                            if (batteryDevHandle.ToInt64() != -1L ||
                                batteryDevHandle.ToInt32() != -1)
                            {
                                // BatteryTag is written directly by the tag query; a tag of 0 is
                                // treated as no battery, and the device is skipped.
                                BATTERY_QUERY_INFORMATION batteryQueryInfo = new BATTERY_QUERY_INFORMATION();
                                UInt32 outByteCount = 0;
                                // waitTimeout is the tag query's input; 0 asks the driver to
                                // answer at once.
                                UInt32 waitTimeout = 0;
                                // Get battery query tag from handle
                                if (DeviceIoControl(batteryDevHandle,
                                    IOCTL_BATTERY_QUERY_TAG,
                                    ref waitTimeout,
                                    (uint)Marshal.SizeOf(waitTimeout),
                                    ref batteryQueryInfo.BatteryTag,
                                    (uint)Marshal.SizeOf(batteryQueryInfo.BatteryTag),
                                    out outByteCount,
                                    IntPtr.Zero) && batteryQueryInfo.BatteryTag != 0)
                                {
                                    // Query battery unique ID
                                    uint sizeOfBatQueryInfo, sizeOfBatInfo;
                                    string? batteryId;
                                    BATTERY_INFORMATION batteryInformation = new BATTERY_INFORMATION();

                                    // The same BATTERY_QUERY_INFORMATION serves both queries; only
                                    // InformationLevel changes, and the tag stays as set above.
                                    batteryQueryInfo.InformationLevel = BATTERY_QUERY_INFORMATION_LEVEL.BatteryUniqueID;
                                    sizeOfBatQueryInfo = (uint)Marshal.SizeOf(batteryQueryInfo);
                                    sizeOfBatInfo = (uint)Marshal.SizeOf(batteryInformation);

                                    // The IntPtr overload needs raw buffers, so the input struct
                                    // is marshalled into unmanaged memory, and the output buffer
                                    // is prefilled from an empty BATTERY_INFORMATION.
                                    ptrInBuf = Marshal.AllocHGlobal((int)sizeOfBatQueryInfo);
                                    Marshal.StructureToPtr(batteryQueryInfo, ptrInBuf, false);
                                    ptrOutBuf = Marshal.AllocHGlobal((int)sizeOfBatInfo);
                                    Marshal.StructureToPtr(batteryInformation, ptrOutBuf, false);
                                    // The ID gets its own buffer because the driver returns it as
                                    // a UTF-16 string, not as a BATTERY_INFORMATION.
                                    IntPtr intPtrBatteryId = Marshal.AllocHGlobal((int)MAX_BUFFER_SIZE);
                                    outByteCount = 0;
                                    if (DeviceIoControl(batteryDevHandle,
                                        IOCTL_BATTERY_QUERY_INFORMATION,
                                        ptrInBuf,
                                        sizeOfBatQueryInfo,
                                        intPtrBatteryId,
                                        MAX_BUFFER_SIZE,
                                        out outByteCount,
                                        IntPtr.Zero))
                                    {
                                        // Reads up to the first null character, so the ID's length
                                        // is set by the driver's terminator.
                                        batteryId = Marshal.PtrToStringUni(intPtrBatteryId);
                                        Marshal.FreeHGlobal(intPtrBatteryId);
                                    }
                                    else
                                    {
                                        this._log.Debug($"DeviceIoControl error in getting battery unique id.");
                                        CloseHandle(batteryDevHandle);
                                        Marshal.FreeHGlobal(intPtrBatteryId);
                                        Marshal.FreeHGlobal(ptrInBuf);
                                        Marshal.FreeHGlobal(ptrOutBuf);
                                        // The index is advanced here because continue skips the
                                        // increment at the end of the loop; without it the same
                                        // interface would be queried forever.
                                        batteryDevIndex++;
                                        continue;
                                    }

                                    // Query Battery information
                                    batteryQueryInfo.InformationLevel = BATTERY_QUERY_INFORMATION_LEVEL.BatteryInformation;
                                    // The struct must be marshalled again after InformationLevel
                                    // changes, since the driver reads the unmanaged copy, not the
                                    // managed struct.
                                    Marshal.StructureToPtr(batteryQueryInfo, ptrInBuf, false);
                                    outByteCount = 0;
                                    if (DeviceIoControl(batteryDevHandle,
                                        IOCTL_BATTERY_QUERY_INFORMATION,
                                        ptrInBuf,
                                        sizeOfBatQueryInfo,
                                        ptrOutBuf,
                                        sizeOfBatInfo,
                                        out outByteCount,
                                        IntPtr.Zero))
                                    {
                                        batteryInformation = (BATTERY_INFORMATION)Marshal.PtrToStructure(
                                            ptrOutBuf,
                                            typeof(BATTERY_INFORMATION));
                                    }
                                    else
                                    {
                                        this._log.Debug($"DeviceIoControl error in getting battery details.");
                                        CloseHandle(batteryDevHandle);
                                        Marshal.FreeHGlobal(ptrInBuf);
                                        Marshal.FreeHGlobal(ptrOutBuf);
                                        // Same index step as for the ID failure, for the same
                                        // reason.
                                        batteryDevIndex++;
                                        continue;
                                    }

                                    // Only a battery whose tag, ID and information queries all
                                    // succeed is added.
                                    batteries.Add(new WinBattery(batteryId, batteryInformation));

                                    Marshal.FreeHGlobal(ptrInBuf);
                                    Marshal.FreeHGlobal(ptrOutBuf);
                                }
                                else
                                {
                                    // Both a failed tag query and a zero tag land here, and the
                                    // loop moves on to the next index.
                                    this._log.Debug($"DeviceIoControl IOCTL_BATTERY_QUERY_TAG returns error {Marshal.GetLastWin32Error()} ");
                                }
                                CloseHandle(batteryDevHandle);
                            }
                            else
                            {
                                this._log.Debug("create file invalid handle ");
                            }
                        }
                        else
                        {
                            this._log.Debug($"SetupDiGetDeviceInterfaceDetail returns error {Marshal.GetLastWin32Error()} ");
                            Marshal.FreeHGlobal(detDataBuffer);
                        }
                    }
                    else
                    {
                        this._log.Debug($"SetupDiGetDeviceInterfaceDetail returns other error {Marshal.GetLastWin32Error()} ");
                        break;
                    }
                    // Reached on every path through the loop body except a continue or a break.
                    batteryDevIndex++;
                } // while loop devices

                // Reads the error left by the last SetupDiEnumDeviceInterfaces call, which ends
                // with ERROR_NO_MORE_ITEMS once every interface has been walked.
                if ((int)WIN32_ERROR_CODES.ERROR_NO_MORE_ITEMS == Marshal.GetLastWin32Error())
                {
                    this._log.Debug($"Total number of batteries: {batteryDevIndex}");
                }
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            else
            {
                this._log.Warning("WinBatteryApi: Invalid battery device handle.");
            }

            // The list is empty, not null, when no battery answers or the class lookup fails.
            return batteries;
        }

        /// <summary>
        /// Gets current estimated charge remaining as percent of full (relative state of charge)
        /// </summary>
        /// <param name="batteryId">The BatteryID to query for. Win32 + Instance ID, matches DeviceID key in Win32_Battery</param>
        /// <returns>Estimated remaining charge of current battery</returns>
        /// <exception cref="DtpException">Unable to call this WMI class and key</exception>
        public int GetRelativeStateOfCharge(string batteryId)
        {
            int estimatedChargeRemaining = -1;

            try
            {
                // Queries every Win32_Battery instance; the using block disposes the results
                // whether the method returns or throws.
                using (var results = this.MakeOsWmiQuery(RootCimv2Namespace, Win32BatteryClass))
                {
                    if (results == null)
                    {
                        throw new DtpException("No valid data returned by osApiCaller from Win32BatteryClass");
                    }

                    // Objects whose DeviceID is not a string are skipped. DeviceID is matched
                    // case-insensitively, and the ushort percentage of the first match is taken,
                    // so a battery at 85% yields 85; with no match it stays -1.
                    estimatedChargeRemaining = (results
                        .Where(bat => bat["DeviceID"] is string deviceId &&
                                      string.Equals(batteryId, deviceId, StringComparison.OrdinalIgnoreCase))
                        .Select(bat => (int)(ushort)bat["EstimatedChargeRemaining"])
                    ).FirstOrDefault(-1);

                    this._log?.Info($"WinBattery API: {nameof(GetRelativeStateOfCharge)} : battery estimated charge remaining {estimatedChargeRemaining}");

                    if (estimatedChargeRemaining == -1)
                    {
                        throw new DtpException($"Unable to read Estimated Charge Remaining using WinBattery API call");
                    }

                    return estimatedChargeRemaining;
                }
            }
            catch (Exception ex)
            {
                this._log?.Debug("Exception when handling Win battery relative state of charge " + ex.Message);
                // The bare throw keeps the original stack, so callers see the DtpException or the
                // WMI exception unchanged after it is logged.
                throw;
            }
        }

        /// <summary>
        /// Each call builds a new helper for the given namespace and class; the caller owns the
        /// returned results and must dispose them.
        /// </summary>
        private DisposableEnumerable<ManagementObject> MakeOsWmiQuery(string wmiNamespace, string className)
        {
            var wmiHelper = new SmarterWmiHelper(wmiNamespace, className);
            return wmiHelper.Get();
        }
    }

    /// <summary>
    /// The two Win32 error codes that EnumerateBatteries compares against
    /// Marshal.GetLastWin32Error.
    /// </summary>
    internal enum WIN32_ERROR_CODES
    {
        ERROR_INSUFFICIENT_BUFFER = 122,
        ERROR_NO_MORE_ITEMS = 259
    }
}
