/*
 * Stand-in for the PLX SDK's PlxApi library, its driver and the PCI devices it drives.
 * It reads a simulated PCI bus from a folder: the one named by PLX_PCI_DEVICES, else PLX_DEVICES
 * (given at build time). Each device is a sub-folder named as Linux sysfs names it, 0000:BB:SS.F,
 * with the text files vendor, device, subsystem_vendor, subsystem_device and revision, and
 * resource0 to resource5 holding the bytes of each BAR space (a missing one is an unused BAR).
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ApiSuccess               0x200
#define ApiNoActiveDriver        0x204
#define ApiInvalidDeviceInfo     0x206
#define ApiInvalidOffset         0x208
#define ApiInvalidIndex          0x20D
#define ApiInvalidHandle         0x210
#define ApiInsufficientResources 0x213

#define VALID_TAG 0x44564C50u

typedef struct {
    uint32_t BarValue;
    uint64_t Physical;
    uint64_t Size;
    int32_t bIoSpace;
    int32_t bPrefetchable;
    int32_t b64bit;
} PLX_PCI_BAR_PROP;

typedef struct {
    uint64_t UserAddr;
    uint64_t PhysicalAddr;
    uint64_t CpuPhysical;
    uint64_t Size;
} PLX_PHYSICAL_MEM;

typedef struct {
    uint32_t IsValidTag;
    uint8_t bus;
    uint8_t slot;
    uint8_t function;
    uint16_t VendorId;
    uint16_t DeviceId;
    uint16_t SubVendorId;
    uint16_t SubDeviceId;
    uint8_t Revision;
    uint16_t PlxChip;
    uint8_t PlxRevision;
    uint8_t ApiIndex;
    uint8_t DeviceNumber;
    uint8_t ApiMode;
    uint8_t PlxPort;
    uint8_t NTPortType;
    uint8_t NTPortNum;
    uint32_t ApiInternal[2];
} PLX_DEVICE_KEY;

typedef struct {
    uint32_t IsValidTag;
    PLX_DEVICE_KEY key;
    void *hDevice;
    PLX_PCI_BAR_PROP PciBar[6];
    uint64_t PciBarVa[6];
    uint8_t BarMapRef[6];
    PLX_PHYSICAL_MEM CommonBuffer;
    uint32_t Reserved[8];
} PLX_DEVICE_OBJECT;

static const char *bus_folder(void)
{
    const char *folder = getenv("PLX_PCI_DEVICES");
    return folder ? folder : PLX_DEVICES;
}

/* Path of a file of the device at bus/slot/function. */
static void device_path(char *path, size_t size, const PLX_DEVICE_KEY *key, const char *file)
{
    snprintf(path, size, "%s/0000:%02x:%02x.%x/%s", bus_folder(), key->bus, key->slot, key->function, file);
}

/* Path of the resource file that holds BAR bar of the device in folder. */
static void bar_path(char *path, size_t size, const char *folder, int bar)
{
    snprintf(path, size, "%sresource%d", folder, bar);
}

/* The driver's open devices, each the folder of one; a device's handle is the address of its entry. */
#define MAX_OPENED 64
static char *opened[MAX_OPENED];

/* The entry that an opened device object's handle names, or NULL where it names none. */
static char **handle_of(const PLX_DEVICE_OBJECT *device)
{
    uintptr_t handle = (uintptr_t)device->hDevice, first = (uintptr_t)opened;
    if (device->IsValidTag != VALID_TAG || handle < first || handle >= first + sizeof opened ||
        (handle - first) % sizeof *opened || !*(char **)handle)
        return NULL;
    return (char **)handle;
}

static unsigned long read_id(const PLX_DEVICE_KEY *key, const char *file)
{
    char path[4096], text[32] = "";
    device_path(path, sizeof path, key, file);
    FILE *f = fopen(path, "r");
    if (f) {
        if (!fgets(text, sizeof text, f))
            text[0] = 0;
        fclose(f);
    }
    return strtoul(text, NULL, 0);
}

static int is_device(const struct dirent *entry)
{
    unsigned domain, bus, slot, function;
    return sscanf(entry->d_name, "%x:%x:%x.%x", &domain, &bus, &slot, &function) == 4;
}

/*
 * Fills key with the device that matches it: the n-th device in name order, or where
 * n is -1, the one at the key's bus/slot/function.
 */
static uint32_t find_device(PLX_DEVICE_KEY *key, int n)
{
    struct dirent **names;
    int count = scandir(bus_folder(), &names, is_device, alphasort);
    if (count < 0)
        return ApiNoActiveDriver;

    uint32_t status = ApiInvalidDeviceInfo;
    for (int i = 0; i < count; i++) {
        unsigned domain, bus, slot, function;
        sscanf(names[i]->d_name, "%x:%x:%x.%x", &domain, &bus, &slot, &function);
        if (status != ApiSuccess &&
            (i == n || (n < 0 && bus == key->bus && slot == key->slot && function == key->function))) {
            key->bus = bus;
            key->slot = slot;
            key->function = function;
            key->VendorId = read_id(key, "vendor");
            key->DeviceId = read_id(key, "device");
            key->SubVendorId = read_id(key, "subsystem_vendor");
            key->SubDeviceId = read_id(key, "subsystem_device");
            key->Revision = read_id(key, "revision");
            key->DeviceNumber = i;
            key->IsValidTag = VALID_TAG;
            status = ApiSuccess;
        }
        free(names[i]);
    }
    free(names);
    return status;
}

uint32_t PlxPci_DeviceFind(PLX_DEVICE_KEY *key, uint8_t deviceNumber)
{
    return find_device(key, deviceNumber);
}

uint32_t PlxPci_DeviceOpen(PLX_DEVICE_KEY *key, PLX_DEVICE_OBJECT *device)
{
    PLX_DEVICE_KEY found = *key;
    uint32_t status = find_device(&found, -1);
    if (status != ApiSuccess)
        return status;

    int entry = 0;
    while (entry < MAX_OPENED && opened[entry])
        entry++;
    if (entry == MAX_OPENED)
        return ApiInsufficientResources;

    char path[4096];
    device_path(path, sizeof path, &found, "");
    opened[entry] = strdup(path);
    device->hDevice = &opened[entry];
    device->key = found;
    for (int i = 0; i < 6; i++) {
        struct stat st;
        bar_path(path, sizeof path, opened[entry], i);
        device->PciBar[i].Size = stat(path, &st) == 0 ? (uint64_t)st.st_size : 0;
    }
    device->IsValidTag = VALID_TAG;
    return ApiSuccess;
}

uint32_t PlxPci_DeviceClose(PLX_DEVICE_OBJECT *device)
{
    char **handle = handle_of(device);
    if (!handle)
        return ApiInvalidHandle;
    free(*handle);
    *handle = NULL;
    return ApiSuccess;
}

/* Opens the resource file of an opened device's used BAR into *fd. */
static uint32_t open_bar(const PLX_DEVICE_OBJECT *device, uint8_t bar, int *fd)
{
    char **handle = handle_of(device);
    if (!handle)
        return ApiInvalidHandle;
    if (bar >= 6 || device->PciBar[bar].Size == 0)
        return ApiInvalidIndex;

    char path[4096];
    bar_path(path, sizeof path, *handle, bar);
    *fd = open(path, O_RDONLY);
    return *fd < 0 ? ApiNoActiveDriver : ApiSuccess;
}

uint32_t PlxPci_PciBarSpaceRead(PLX_DEVICE_OBJECT *device, uint8_t bar, uint32_t offset, void *buffer,
                                uint32_t count, int32_t accessType, int32_t offsetAsLocal)
{
    int fd;
    uint32_t status = open_bar(device, bar, &fd);
    if (status != ApiSuccess)
        return status;

    if ((uint64_t)offset + count > device->PciBar[bar].Size)
        status = ApiInvalidOffset;
    else if (pread(fd, buffer, count, offset) != (ssize_t)count)
        status = ApiNoActiveDriver;
    close(fd);
    return status;
}

/* Maps the BAR's resource file read-only and writes its address to *va. */
uint32_t PlxPci_PciBarMap(PLX_DEVICE_OBJECT *device, uint8_t bar, void **va)
{
    int fd;
    uint32_t status = open_bar(device, bar, &fd);
    if (status != ApiSuccess)
        return status;

    void *address = mmap(NULL, device->PciBar[bar].Size, PROT_READ, MAP_SHARED, fd, 0);
    close(fd);
    if (address == MAP_FAILED)
        return ApiInsufficientResources;
    *va = address;
    return ApiSuccess;
}
