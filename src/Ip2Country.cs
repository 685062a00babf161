/*
 * Maps an IPv4 address in dotted form to a country code, using ranges loaded from a CSV file.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace track
{
	public class Ip2Country
	{
		private ArrayList ranges = new ArrayList();	// each: uint first, uint last, string country

		public Ip2Country(string fileName)
		{
			foreach(string line in File.ReadAllLines(fileName))
			{
				// Quotes are stripped; the first three fields are the range's first and last
				// number and its country.
				string[] ss = line.Replace("\"", "").Split(',');
				ranges.Add(new object[]{uint.Parse(ss[0]), uint.Parse(ss[1]), ss[2]});
			}
		}

		public string GetCountry(string ip)
		{
			IPAddress address;
			if(!IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
				return "";
			byte[] b = address.GetAddressBytes();
			uint n = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
			// The ranges are scanned in file order and the first match wins. An address that does
			// not parse, is not IPv4 or matches no range gives an empty string.
			foreach(object[] range in ranges)
			{
				if(n >= (uint)range[0] && n <= (uint)range[1])
					return (string)range[2];
			}
			return "";
		}
	}
}
