/*
 * Device models, numbered from zero in declared order, DeviceVer first.
 */
namespace DigitalTools
{
    public enum EnumDeviceType
    {
        DeviceVer,
        EA005,
        ER009W,
        ED004B_C,
        CB002A_B,
        EA005A,
        EA005B,
        EA005AR,
        EA005BR,
        EA005AGR,
        EA005BGR
    }
}
