/*
 * Holds per-device feature flags and two configuration group bytes, all initially off.
 */
namespace DigitalTools
{
    public class DeviceSkill
    {
        public bool SDCardBrowser = false;
        public byte DeviceConfigGroup_1 = 0;
        public byte DeviceConfigGroup_2 = 0;
        public bool CardManage = false;
        public bool IPConfig = false;
    }
}
