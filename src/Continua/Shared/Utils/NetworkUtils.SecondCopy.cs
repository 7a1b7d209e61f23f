/*
 * Reports whether the machine has a usable network connection. It first checks the system-wide
 * availability flag, then looks for at least one interface that is up, is not loopback or tunnel,
 * meets a minimum speed, and does not appear to be virtual.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace Continua.Shared.Utils
{
    public class NetworkUtils
    {
        /// <summary>
        /// A minimum speed of 0 accepts an interface of any speed.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            return IsNetworkAvailable(0);
        }

        /// <summary>
        /// minimumSpeed is compared against NetworkInterface.Speed, which is in bits per second.
        /// </summary>
        public static bool IsNetworkAvailable(long minimumSpeed)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Any interface whose name or description contains "virtual", in any letter case,
                // is skipped, as is the adapter described as "Microsoft Loopback Adapter"; the
                // first interface that passes every test returns true.
                if (ni.OperationalStatus == OperationalStatus.Up
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                        && ni.Speed >= minimumSpeed
                        && ni.Description.IndexOf("virtual", System.StringComparison.OrdinalIgnoreCase) < 0
                        && ni.Name.IndexOf("virtual", System.StringComparison.OrdinalIgnoreCase) < 0
                        && !ni.Description.Equals("Microsoft Loopback Adapter", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
