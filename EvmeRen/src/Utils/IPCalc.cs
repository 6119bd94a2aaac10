/*
 * IPv4 arithmetic helpers. They turn an address into an unsigned number with the first octet most
 * significant, compare and increment addresses, and mask addresses to find network addresses for
 * subnet tests.
 */
using System;
using System.Linq;
using System.Net;

namespace EvmeRen.Utils
{
    class IPCalc
    {
        public static uint Convert2value(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            if (BitConverter.IsLittleEndian)
            {
                System.Array.Reverse(bytes);
            }
            return BitConverter.ToUInt32(bytes, 0);
        }

        public static int Comparison(IPAddress a, IPAddress b)
        {
            if (Greater(a, b))
            {
                return 1;
            }
            if (Greater(b, a))
            {
                return -1;
            }
            return 0;
        }

        public static bool Greater(IPAddress a, IPAddress b)
        {
            return Convert2value(a) > Convert2value(b);
        }

        public static IPAddress Increment(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            
            if (++bytes[3] == 0)
            {
                if (++bytes[2] == 0)
                {
                    if (++bytes[1] == 0)
                    {
                        if (++bytes[0] == 0)
                        {
                            return null;
                        }
                    }
                }
            }
            return new IPAddress(bytes);
        }

        public static bool IsLinkLocalAddress(IPAddress address)
        {
            // A plain text prefix test on "169.254".
            return (address.ToString().IndexOf("169.254") == 0);
        }

        public static bool IsLinkLocalAddress(string address)
        {
            return (address.IndexOf("169.254") == 0);
        }

        public static IPAddress CalcNetworkAddress(IPAddress address, IPAddress subnet)
        {
            var addressArray = address.GetAddressBytes();
            var subnetMaskArray = subnet.GetAddressBytes();
            var calcArray = new byte[addressArray.Length];
            for (var i = 0; i < calcArray.Length; ++i)
            {
                calcArray[i] = (byte)(addressArray[i] & subnetMaskArray[i]);
            }
            return new IPAddress(calcArray);
        }

        public static bool IsInSameSubnet(IPAddress address1, IPAddress address2, IPAddress subnet)
        {
            var network1 = CalcNetworkAddress(address1, subnet);
            var network2 = CalcNetworkAddress(address2, subnet);
            return network1.Equals(network2);
        }

        /// <summary>
        /// An address counts as IPv4 when its text form contains a dot.
        /// </summary>
        public static bool IsV4Address(IPAddress address)
        {
            return address.ToString().Contains(".");
        }
    }
}
