/*
 * Numeric codes for the command and sub-command fields of IPC packets. SafiIPCServer casts a
 * received Command to SAFI_EVENT_COMMAND to pick a handler, and the sub-command is then read with
 * the enum that matches that command.
 */
namespace SafiAgent.SafiIPC
{
    enum SAFI_EVENT_COMMAND
    {
        MONITOR = 0x01,
        BATTERY = 0x02,
        CPU = 0x03,
        TOAST = 0x04,
        ENTER_SLEEP = 0x05,

        NOTIFICATION_REQUEST = 0x10,
        /// <summary>
        /// Replies with this command carry a SAFI_EVENT_SUB_COMMAND_ACK value as their sub-command.
        /// </summary>
        ACK = 0xA0
    }

    enum SAFI_EVENT_SUB_COMMAND_MONITOR
    {
        MONITOR_ON = 0x01,
        MONITOR_OFF = 0x02,
    }

    enum SAFI_EVENT_SUB_COMMAND_BATTERY
    {
        TEMPERATURE_NORMAL = 0x01,
        TEMPERATURE_HIGH = 0x02,
        TEMPERATURE_LOW = 0x03
    }

    enum SAFI_EVENT_SUB_COMMAND_CPU
    {
        TEMPERATURE_NORNAL = 0x01,
        TEMPERATURE_HIGH = 0x02,
        TEMPERATURE_LOW = 0x03,
    }

    enum SAFI_EVENT_SUB_COMMAND_TOAST
    {
        SHOW = 0x01,
        HIDE = 0x02,
        SHOW_IN_GROUP = 0x03,
        CLEAR_GROUP = 0x04,
        SHOW_IN_GROUP_WITH_IMAGE = 0x05,
        SHOW_IN_GROUP_WITH_PROGRESS_BAR = 0x06
    }

    enum SAFI_EVENT_SUB_COMMAND_ACK
    {
        FAIL = 0x00,
        SUCCESS = 0x01
    }
}
