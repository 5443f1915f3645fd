/*
 * Stand-in for setupapi.dll under Mono on Linux (not part of the product). This machine has no
 * Windows device tree, so a device list is always empty: the service's virtual-display cleanup
 * enumerates it, finds no device and does nothing.
 */
#include <stdint.h>

static int empty_device_list;

/* Returns a valid handle to an empty list of devices. */
void *SetupDiGetClassDevsW(const void *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    (void)classGuid; (void)enumerator; (void)parent; (void)flags;
    return &empty_device_list;
}

/* FALSE for every index: the list holds no device. */
int SetupDiEnumDeviceInfo(void *set, uint32_t index, void *device)
{
    (void)set; (void)index; (void)device;
    return 0;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    return set == &empty_device_list;
}
