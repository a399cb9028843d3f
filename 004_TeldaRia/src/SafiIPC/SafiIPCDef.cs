/*
 * Command and subcommand codes carried in SafiIPC packets: a top-level command byte, plus one
 * subcommand enum for each command family. SafiIPCClient.Send checks ACK replies for FAIL or
 * SUCCESS, and SafiIPCNotification decodes the MONITOR subcommands.
 */
namespace TeldaRia.SafiIPC
{
    enum SAFI_EVENT_COMMAND
    {
        MONITOR = 1,
        BATTERY = 2,
        CPU = 3,
        TOAST = 4,
        ENTER_SLEEP = 5,

        NOTIFICATION_REQUEST = 0x10,
        ACK = 0xA0,
    }

    enum SAFI_EVENT_SUB_COMMAND_MONITOR
    {
        MONITOR_ON = 1,
        MONITOR_OFF = 2,
    }

    enum SAFI_EVENT_SUB_COMMAND_BATTERY
    {
        TEMPERATURE_NORMAL = 1,
        TEMPERATURE_HIGH = 2,
        TEMPERATURE_LOW = 3,
    }

    enum SAFI_EVENT_SUB_COMMAND_CPU
    {
        TEMPERATURE_NORNAL = 1,
        TEMPERATURE_HIGH = 2,
        TEMPERATURE_LOW = 3,
    }

    enum SAFI_EVENT_SUB_COMMAND_ACK
    {
        FAIL = 0,
        SUCCESS = 1,
    }

    enum SAFI_EVENT_SUB_COMMAND_TOAST
    {
        SHOW = 1,
        HIDE = 2,
        SHOW_IN_GROUP = 3,
        CLEAR_GROUP = 4,
        SHOW_IN_GROUP_WITH_IMAGE = 5,
        SHOW_IN_GROUP_WITH_PROGRESS_BAR = 6
    }
}
