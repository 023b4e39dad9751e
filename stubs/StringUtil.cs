// Stand-in for the maker's utility library Welvato.Utils, which can't be had: only the one
// method that Downloader calls, written from its caller.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Welvato.Utils
{
	public static class StringUtil
	{
		/// <summary>The MD5 of the string's UTF-8 bytes, as 32 lowercase hex digits.</summary>
		public static string GetMD5HashedString(string s)
		{
			return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
		}
	}
}
