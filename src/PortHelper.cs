using System.Linq;
using System.Net.NetworkInformation;

namespace DigitalTools
{
    public class PortHelper
    {
        /// <summary>
        /// True while a TCP or UDP listener on this machine holds the port.
        /// </summary>
        public static bool PortInUse(int port)
        {
            IPGlobalProperties Properties = IPGlobalProperties.GetIPGlobalProperties();
            return Properties.GetActiveUdpListeners().Any(p => p.Port == port)
                || Properties.GetActiveTcpListeners().Any(p => p.Port == port);
        }
    }
}
