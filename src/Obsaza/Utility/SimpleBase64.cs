using System;
using System.Text;

namespace Obsaza.Utility
{
	// Base64 (standard alphabet, "=" padding, no line breaks) of the UTF-8 bytes of a name, and back.
	public static class SimpleBase64
	{
		public static string Encode(string s)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
		}

		public static string Decode(string s)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(s));
		}
	}
}
