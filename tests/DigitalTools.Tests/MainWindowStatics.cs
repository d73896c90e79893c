using System.Collections.Generic;

namespace DigitalTools
{
    /// <summary>
    /// The statics of MainWindow that TcpServer reads, for the tests that build src/TcpServer.cs in:
    /// the window itself cannot load where WPF does not run.
    /// </summary>
    public class MainWindow
    {
        public static List<UUIDListManage> gUUIDListManage = new List<UUIDListManage>();
        public static List<UUIDListManage> gDeviceListManage = new List<UUIDListManage>();
        public static Commucation gCommucation = new Commucation();
        public static bool RefreshList = false;
    }
}
