using System.Security.Cryptography;
using System.Text;

namespace Obsaza.Utility
{
	// Deterministic one-way name: hex of HMAC-SHA1(key, text). Used to name the stored password value.
	public class SimpleEncrypt
	{
		private string key;

		public SimpleEncrypt(string key)
		{
			this.key = key ?? "";
		}

		public string StringEncrypt(string text)
		{
			using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
			{
				byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
				StringBuilder sb = new StringBuilder();
				foreach (byte b in hash)
				{
					sb.Append(b.ToString("X2"));
				}
				return sb.ToString();
			}
		}
	}
}
