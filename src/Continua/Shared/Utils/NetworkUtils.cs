/*
 * Reports whether the machine has a usable network connection. The platform's overall availability
 * check must pass first. Then at least one interface must be up, not loopback or tunnel, at or
 * above a minimum speed, and not recognisably virtual by name or description.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Continua.Shared.Utils
{
    /// <summary>
    ///     Utility class for working with <i>IP</i> address objects.
    /// </summary>
    public static class NetworkUtils
    {
        /// <summary>
        ///     Returns whether there is an appropriate network interface available.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            // A minimum speed of zero accepts an interface of any speed.
            return IsNetworkAvailable(0);
        }

        public static bool IsNetworkAvailable(long minimumSpeed)
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An interface with "virtual" anywhere in its name or description, in any case, is
                // skipped, as is the loopback adapter matched by its exact description.
                if ((n.OperationalStatus == OperationalStatus.Up)
                    && (n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    && (n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    && n.Speed >= minimumSpeed
                    && (n.Description.IndexOf("virtual", System.StringComparison.OrdinalIgnoreCase) < 0)
                    && (n.Name.IndexOf("virtual", System.StringComparison.OrdinalIgnoreCase) < 0)
                    && !n.Description.Equals("Microsoft Loopback Adapter", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
