/*
 * Port facts for the setup window: whether a port is free now, what to offer instead of a taken
 * default, which ports browsers refuse, and the LAN address that other devices reach.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelleMex.Manager
{
    internal static class Ports
    {
        // พอร์ตที่ checkPort ไม่รับสำหรับ role อื่น
        internal static readonly int[] Reserved = { 3000, 3001, 3010, 1883, 5432, 6379 };

        // รายการ bad ports ของ Fetch standard — เบราว์เซอร์ไม่ยอมโหลด
        private static readonly int[] BrowserBlocked =
        {
            1, 7, 9, 11, 13, 15, 17, 19, 20, 21, 22, 23, 25, 37, 42, 43, 53, 69, 77, 79, 87, 95, 101, 102,
            103, 104, 109, 110, 111, 113, 115, 117, 119, 123, 135, 137, 139, 143, 161, 179, 389, 427, 465,
            512, 513, 514, 515, 526, 530, 531, 532, 540, 548, 554, 556, 563, 587, 601, 636, 989, 990, 993,
            995, 1719, 1720, 1723, 2049, 3659, 4045, 4190, 5060, 5061, 6000, 6566, 6665, 6666, 6667, 6668,
            6669, 6679, 6697, 10080
        };

        /// <summary>
        /// Whether a TCP listener can bind port on any address now; it is released at once.
        /// </summary>
        internal static bool IsFree(int port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// The first port above def that is free, not browser-blocked and not reserved for another
        /// role, so checkPort accepts it; null when there is none.
        /// </summary>
        internal static int? Suggest(int def)
        {
            for (int port = def + 1; port <= 65535; port++)
                if (!Reserved.Contains(port) && !IsBrowserBlocked(port) && IsFree(port)) return port;
            return null;
        }

        /// <summary>
        /// True for the ports that browsers refuse to load.
        /// </summary>
        internal static bool IsBrowserBlocked(int port)
        {
            return BrowserBlocked.Contains(port);
        }

        /// <summary>
        /// This machine's IPv4 address on an interface that is up and not loopback, or null.
        /// </summary>
        internal static string LanAddress()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();
            }
            catch (NetworkInformationException)
            {
                return null;
            }
        }
    }
}
