/*
 * Command codes exchanged with the device; the forms cast each to a byte, so its value is its
 * declared position counted from 3.
 */
namespace DigitalTools
{
     public enum EnumToolsOrder
    {
        /// <summary>
        /// Explicit start at 3; every later member is one more, so inserting or reordering members
        /// shifts all that follow.
        /// </summary>
        Toolsx = 3,
        Toolsxx,
        Toolsxxx,
        ToolsBurnOTP,
        ToolsBurnOTPFeedBack,
        ToolsBurnFirmware,
        ToolsBurnFirmwareStart,
        ToolsBurnFirmwareEnd,
        ToolsConnectDevice,
        ToolsToggleLed,
        Toolsxxxx,
        Toolsxxxxx,
        Toolsxxxxxx,
        Toolsxxxxxxx,
        Toolsx1,
        Toolsx2,
        Toolsx3,
        Toolsx4,
        Toolsx5,
        Toolsx6,
        Toolsx7,
        Toolsx8,
        Toolsx9,
        Toolsxa,
        Toolsxb,
        Toolsxc,
        Toolsxd,
        Toolsxe,
        Toolsxf,
        Toolsx10,
        ToolsCustomerConfig,
        ToolsCustomerConfigFeedback,
        ToolsGetCustomerConfig,
        ToolsGetCustomerConfigFeedback,
        Toolsx11,
        Toolsx12,
        ToolsSDBrowserStart,       //SD卡浏览器开始浏览
        ToolsSDBrowserStop,        //SD卡浏览器浏览停止
        ToolsSkill,

        Toolsxx1,
        Toolsxx2,
        Toolsxx3,
        Toolsxx4,
        Toolsxx5,
        Toolsxx6,
        Toolsxx7,
        Toolsxx8,
        Toolsxx9,
        Toolsxx10,
        Toolsxx11,

        ToolsGetCardDataBase,
        ToolsGetCardDataBaseFeedback,
        ToolsRegisterCard,
        ToolsRegisterCardFeedback,
        ToolsDeleteCard,
        ToolsDeleteCardFeedback,
        ToolsDownloadCard,          //上传卡
        ToolsDownloadCardFeedback,
        //获取IP参数
        ToolsGetNetInfo,
        ToolsGetNetInfoFeedback,
        //设置IP参数
        ToolsSetNetInfo,
        ToolsSetNetInfoFeedback,
    }
}
