/*
 * Builds paths of settings files in an etc folder beside the running program, so "HiPay" gives
 * etc/HiPay.json. Also gives MD5 digests of UTF-8 text as hex, upper case unless lowerCase is set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace ALBELOR.Sys
{
	public static class Tools
	{
		public static string GetFullEtcPath(string name)
		{
			return Path.Combine(AppContext.BaseDirectory, "etc", name + ".json");
		}

		public static string GetMD5Hash(string text, bool lowerCase)
		{
			string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));

			return lowerCase ? hash.ToLowerInvariant() : hash;
		}
	}
}
