/*
 * Checks IP addresses and IPv4 subnet masks as the user types them. Blocks are counted and their
 * leading zeros stripped before the platform parser runs. Extra rules then reject empty blocks,
 * IPv4 forms that do not have four blocks, addresses whose bytes are all zero or all 0xFF, and
 * masks whose set bits are not contiguous.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace EvmeRen.Utils
{
	class IpAddressHelper
	{
		/// <summary>
		/// These are the byte values that may follow the run of 0xFF bytes in a mask.
		/// </summary>
		private static readonly byte[] validMaskBytes = { 0, 254, 252, 248, 240, 224, 192, 128 };

		public static bool TryParse(string str, out IPAddress address, out int blockNum)
		{
			var blocks = str.Split('.');
			var reduced = String.Join(".", blocks.Select(x => {var res = x.TrimStart('0');
				return res.Length > 0 ? res : "0";
			}));
			blockNum = blocks.Length;
			if (IPAddress.TryParse(reduced, out address))
			{
				return blocks.All(x => x.Length > 0);
			}
			return false;
		}

		public static bool IsValidIpAddress(string str, out IPAddress address)
		{
			int blockNum;
			if (TryParse(str, out address, out blockNum))
			{
				switch (address.AddressFamily)
				{
					case AddressFamily.InterNetwork:
						{
							// Short IPv4 forms such as "10.1", which IPAddress.TryParse accepts,
							// fail because they do not have four blocks.
							return blockNum == 4;
						}
					case AddressFamily.InterNetworkV6:
						{
							return true;
						}
				}
			}
			return false;

		}

		public static bool IsAllSame(IPAddress address)
		{
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				return false;
			}

			var targets = address.GetAddressBytes();
			var isAllSame1 = true;
			var isAllSame0 = true;
			for (var i = 0; i < targets.Length; ++i)
			{
				if (targets[i] != 0)
				{
					isAllSame0 = false;
				}
				if (targets[i] != 0xff)
				{
					isAllSame1 = false;
				}
			}
			if (isAllSame1 || isAllSame0)
			{
				return true;
			}
			return false;
		}

		public static bool IsValidSubnetMask(IPAddress address)
		{
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				return true;
			}

			var hasInvalidChar = false;
			var hasValidChar = false;
			var targets = address.GetAddressBytes();
			for (var i = 0; i < targets.Length; ++i)
			{
				if (targets[i] != 0)
				{
					hasValidChar = true;
				}

				if (hasInvalidChar)
				{
					if (targets[i] != 0)
					{
						return false;
					}
				} else
				{
					if (targets[i] != 0xff)
					{
						hasInvalidChar = true;
						var isMatchBytes = false;
						for (var j = 0; j < validMaskBytes.Length; ++j)
						{
							if (targets[i] == validMaskBytes[j])
							{
								isMatchBytes = true;
								break;
							}
						}
						if (!isMatchBytes)
						{
							return false;
						}
					}
				}
			}

			return hasValidChar;
		}

	}
}
