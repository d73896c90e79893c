namespace DigitalTools
{
    /// <summary>
    /// What a dialog asks of the main window through MainWindowEventCallBack.
    /// </summary>
    public enum MainWindowEvent
    {
        CLOSE_DEVICE_LIST = 0,
        REFLISH_DEVICE_LIST = 1
    }
}
