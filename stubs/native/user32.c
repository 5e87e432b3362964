/*
 * Stand-in for the user32.dll calls MainService's hidden window makes (device and power-setting
 * notifications). There is no Windows message system here: each registration succeeds with a handle
 * that is never used, and no notification is sent. Built as libuser32.so beside the program.
 */
#include <stdint.h>

static intptr_t next_handle = 0x1000;

intptr_t RegisterDeviceNotification(intptr_t recipient, void *filter, int flags)
{
    return next_handle++;
}

int UnregisterDeviceNotification(intptr_t handle)
{
    return 1;
}

intptr_t RegisterPowerSettingNotification(intptr_t recipient, void *power_setting_guid, int flags)
{
    return next_handle++;
}
