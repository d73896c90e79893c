namespace DigitalTools
{
    /// <summary>
    /// One row of the device list.
    /// </summary>
    public class UUIDListManage
    {
        public string IP { get; set; }
        public string MyEndPoint;
        public byte BurnStatus;
        public bool IsUse = false;
        public string uuid;
        public string FwVersion;
        public string Mac;
        public byte DeviceType;
        public string ProductNo;
        public DeviceSkill Skill = new DeviceSkill();
    }
}
