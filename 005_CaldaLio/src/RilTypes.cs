namespace CaldaLio
{
    /// <summary>
    /// Result codes of the RIL result callback (RIL_NCLASS_FUNCRESULT is 0).
    /// </summary>
    public enum RILRESULTENUM : uint
    {
        RIL_RESULT_OK = 0x00000001,
        RIL_RESULT_NOCARRIER = 0x00000002,
        RIL_RESULT_ERROR = 0x00000003,
        RIL_RESULT_NODIALTONE = 0x00000004,
        RIL_RESULT_BUSY = 0x00000005,
        RIL_RESULT_NOANSWER = 0x00000006,
        RIL_RESULT_CALLABORTED = 0x00000007,
        RIL_RESULT_CALLDROPPED = 0x00000008,
    }

    /// <summary>
    /// The item RIL_GetDeviceInfo asks for.
    /// </summary>
    public enum RILDEVICEINFORMATION : uint
    {
        RIL_DEVICEINFO_MANUFACTURER = 0x01,
        RIL_DEVICEINFO_MODEL = 0x02,
        RIL_DEVICEINFO_REVISION = 0x03,
        RIL_DEVICEINFO_SERIALNUMBER_GW = 0x04,
        RIL_DEVICEINFO_SERIALNUMBER_CDMA = 0x05,
    }
}
