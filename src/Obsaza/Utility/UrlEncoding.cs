using System.Web;

namespace Obsaza.Utility
{
	// URL encoding for the "?v=" query values.
	public static class UrlEncoding
	{
		public static string Encode(string s)
		{
			return HttpUtility.UrlEncode(s);
		}
	}
}
