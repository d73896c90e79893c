namespace DigitalTools
{
    /// <summary>
    /// A device's BurnStatus; TcpServer gives ON_TESTING to a device as it connects.
    /// </summary>
    public enum TEST_STATUS
    {
        ON_TESTING = 4
    }
}
