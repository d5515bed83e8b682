using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RalvaTro
{
    /// <summary>
    /// Reads the identity of this machine and its user for WatermarkContent.
    /// </summary>
    static class Environment
    {
        /// <summary>
        /// The first network interface that is up and is not the loopback, or null when there is
        /// none.
        /// </summary>
        private static NetworkInterface GetActiveInterface()
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(
                nic => nic.OperationalStatus == OperationalStatus.Up &&
                       nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        /// <summary>
        /// IPv4 address of the active interface; "" when there is none.
        /// </summary>
        public static string GetIPAddress()
        {
            IPAddress address = GetActiveInterface()?.GetIPProperties().UnicastAddresses
                .Select(unicast => unicast.Address)
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            return address?.ToString() ?? "";
        }

        public static string GetMacAddress()
        {
            return GetActiveInterface()?.GetPhysicalAddress().ToString() ?? "";
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// DOMAIN\user when the system gives a domain, else the user name alone.
        /// </summary>
        public static string GetUserName()
        {
            string domain = System.Environment.UserDomainName;
            if (String.IsNullOrEmpty(domain))
            {
                return System.Environment.UserName;
            }
            return domain + "\\" + System.Environment.UserName;
        }

        public static string GetTimeStamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
