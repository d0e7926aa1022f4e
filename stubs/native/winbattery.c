/*
 * Stands in for the Windows battery stack (setupapi.dll, kernel32.dll and the battery driver):
 * the seven functions that WinBatteryApi imports, over the batteries that BatteryStack.cs adds.
 * Errors are left in errno, which .NET reads as the last Win32 error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define IOCTL_BATTERY_QUERY_TAG 0x00294040
#define IOCTL_BATTERY_QUERY_INFORMATION 0x00294044
#define BATTERY_INFORMATION_LEVEL 0
#define BATTERY_UNIQUE_ID_LEVEL 7
#define DIGCF_DEVICEINTERFACE 16
#define DEVICE_SET ((intptr_t)0x5e70)
#define FIRST_HANDLE ((intptr_t)0x100)
#define MAX_BATTERIES 16
#define MAX_ID 127

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid_t;

static const guid_t battery_class = { 0x72631e54, 0x78a4, 0x11d0, { 0xbc, 0xf7, 0x00, 0xaa, 0x00, 0xb7, 0xb3, 0x2a } };

#pragma pack(push, 1)
typedef struct { uint32_t size; guid_t class_guid; uint32_t flags; uintptr_t reserved; } device_interface_data;
#pragma pack(pop)

typedef struct { uint32_t size; guid_t class_guid; uint32_t dev_inst; uintptr_t reserved; } devinfo_data;

typedef struct { uint32_t tag; uint32_t level; int32_t at_rate; } battery_query_information;

typedef struct {
    uint32_t capabilities;
    uint8_t technology, reserved[3], chemistry[4];
    int32_t designed_capacity, full_charged_capacity;
    uint32_t default_alert1, default_alert2, critical_bias;
    int32_t cycle_count;
} battery_information;

typedef struct { uint16_t unique_id[MAX_ID + 1]; int32_t designed, full, cycles; } battery;

static battery batteries[MAX_BATTERIES];
static int battery_count;
/* Device information sets and battery handles opened and not yet closed. */
static int open_handles;

/* Adds a battery (capacities in mWh); returns its index, or -1 when there is no room. */
int wb_add_battery(const uint16_t *unique_id, int32_t designed, int32_t full, int32_t cycles)
{
    if (battery_count == MAX_BATTERIES)
        return -1;
    battery *b = &batteries[battery_count];
    memset(b, 0, sizeof *b);
    for (int i = 0; i < MAX_ID && unique_id[i]; i++)
        b->unique_id[i] = unique_id[i];
    b->designed = designed;
    b->full = full;
    b->cycles = cycles;
    return battery_count++;
}

void wb_clear(void)
{
    battery_count = 0;
    open_handles = 0;
}

int wb_open_handles(void)
{
    return open_handles;
}

static int fail(int error)
{
    errno = error;
    return 0;
}

static int device_path(int index, char *path, size_t size)
{
    return snprintf(path, size, "\\\\?\\acpi#pnp0c0a#%d#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}", index);
}

intptr_t SetupDiGetClassDevs(const guid_t *class_guid, const char *enumerator, intptr_t parent, uint32_t flags)
{
    (void)enumerator;
    (void)parent;
    if (memcmp(class_guid, &battery_class, sizeof battery_class) != 0 || !(flags & DIGCF_DEVICEINTERFACE)) {
        errno = ERROR_INVALID_PARAMETER;
        return -1;
    }
    open_handles++;
    return DEVICE_SET;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
    if (set != DEVICE_SET)
        return fail(ERROR_INVALID_HANDLE);
    open_handles--;
    return 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, void *devinfo, const guid_t *class_guid, int index, device_interface_data *data)
{
    (void)devinfo;
    if (set != DEVICE_SET || data->size != sizeof *data || memcmp(class_guid, &battery_class, sizeof battery_class) != 0)
        return fail(ERROR_INVALID_PARAMETER);
    if (index < 0 || index >= battery_count)
        return fail(ERROR_NO_MORE_ITEMS);
    data->class_guid = battery_class;
    data->flags = 1;
    data->reserved = (uintptr_t)index + 1;
    return 1;
}

/* The detail record is a DWORD size (8 in a 64-bit process) followed by the ANSI device path. */
int SetupDiGetDeviceInterfaceDetail(intptr_t set, const device_interface_data *data, uint8_t *detail,
                                    uint32_t detail_size, uint32_t *required_size, devinfo_data *devinfo)
{
    int index = (int)data->reserved - 1;
    if (set != DEVICE_SET || index < 0 || index >= battery_count || (devinfo && devinfo->size != sizeof *devinfo))
        return fail(ERROR_INVALID_PARAMETER);
    uint32_t needed = 4 + (uint32_t)device_path(index, NULL, 0) + 1;
    *required_size = needed;
    if (!detail || detail_size < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    uint32_t header;
    memcpy(&header, detail, sizeof header);
    if (header != (sizeof(void *) == 8 ? 8 : 5))
        return fail(ERROR_INVALID_PARAMETER);
    device_path(index, (char *)detail + 4, detail_size - 4);
    if (devinfo) {
        devinfo->class_guid = battery_class;
        devinfo->dev_inst = (uint32_t)index + 1;
    }
    return 1;
}

intptr_t CreateFile(const char *file_name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                    uint32_t flags, intptr_t template_file)
{
    (void)access, (void)share, (void)security, (void)disposition, (void)flags, (void)template_file;
    char path[128];
    for (int index = 0; index < battery_count; index++) {
        device_path(index, path, sizeof path);
        if (strcmp(file_name, path) == 0) {
            open_handles++;
            return FIRST_HANDLE + index;
        }
    }
    errno = ERROR_FILE_NOT_FOUND;
    return -1;
}

int CloseHandle(intptr_t handle)
{
    int index = (int)(handle - FIRST_HANDLE);
    if (index < 0 || index >= battery_count)
        return fail(ERROR_INVALID_HANDLE);
    open_handles--;
    return 1;
}

/* The tag of battery n is n + 1; 0 would mean no battery. */
int DeviceIoControl(intptr_t handle, uint32_t code, const void *in, uint32_t in_size, void *out, uint32_t out_size,
                    uint32_t *bytes_returned, void *overlapped)
{
    (void)overlapped;
    int index = (int)(handle - FIRST_HANDLE);
    if (index < 0 || index >= battery_count)
        return fail(ERROR_INVALID_HANDLE);
    battery *b = &batteries[index];
    uint32_t tag = (uint32_t)index + 1;
    *bytes_returned = 0;
    if (code == IOCTL_BATTERY_QUERY_TAG) {
        if (in_size < sizeof(uint32_t) || out_size < sizeof tag)
            return fail(ERROR_INVALID_PARAMETER);
        memcpy(out, &tag, sizeof tag);
        *bytes_returned = sizeof tag;
        return 1;
    }
    if (code != IOCTL_BATTERY_QUERY_INFORMATION)
        return fail(ERROR_INVALID_FUNCTION);
    battery_query_information query;
    if (in_size < sizeof query)
        return fail(ERROR_INVALID_PARAMETER);
    memcpy(&query, in, sizeof query);
    if (query.tag != tag)
        return fail(ERROR_FILE_NOT_FOUND);
    if (query.level == BATTERY_UNIQUE_ID_LEVEL) {
        uint32_t length = 0;
        while (b->unique_id[length])
            length++;
        uint32_t size = (length + 1) * sizeof(uint16_t);
        if (out_size < size)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        memcpy(out, b->unique_id, size);
        *bytes_returned = size;
        return 1;
    }
    if (query.level == BATTERY_INFORMATION_LEVEL) {
        battery_information info = { 0 };
        if (out_size < sizeof info)
            return fail(ERROR_INSUFFICIENT_BUFFER);
        info.capabilities = 0x80000000u; /* BATTERY_SYSTEM_BATTERY */
        info.technology = 1;             /* rechargeable */
        info.designed_capacity = b->designed;
        info.full_charged_capacity = b->full;
        info.cycle_count = b->cycles;
        memcpy(out, &info, sizeof info);
        *bytes_returned = sizeof info;
        return 1;
    }
    return fail(ERROR_INVALID_FUNCTION);
}
