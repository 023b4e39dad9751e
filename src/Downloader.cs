/*
 * Fetches web content over HTTP. The DownloadText overloads return a page as a string, either
 * whole, cut between keyword markers, or reduced to a regex capture, while DownloadObject saves a
 * linked resource to a local file and describes it with an HtmlObject. Request and read failures
 * surface as ApplicationException.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BLogSaver
{
	public class Downloader
	{
		/// <summary>
		/// Forwards the configured keywords and encoding to the keyword-cutting overload.
		/// </summary>
		public static string DownloadText(string url, DownloadConfig config)
		{
			return DownloadText(url, config.BeginKeywords, config.EndKeywords, config.ContentEncoding);
		}

		/// <summary>
		/// Sends one uncached GET with a 20-second timeout and without following redirects,
		/// decoding with enc or, when enc is null, Encoding.Default; failures are rethrown wrapped.
		/// </summary>
		public static string DownloadText(string url, Encoding enc)
		{
			if (enc == null)
			{
				enc = Encoding.Default;
			}
		
			string text;
			HttpWebResponse response = null;
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
			request.Method = "GET";
			request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; )";
			request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			request.Timeout = 20 * 1000;
			request.AllowAutoRedirect = false;
		
			try
			{
				response = (HttpWebResponse)request.GetResponse();
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), enc))
				{
					text = reader.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException("下载内容出错", ex);
			}
			finally
			{
				if (response != null)
				{
					response.Close();
					response = null;
				}

				if (request != null)
				{
					request = null;
				}
			}
		
			return text;
		}
		
		/// <summary>
		/// Succeeds only if the Singleline pattern matches and defines a capture group, returning
		/// group 1 of the first match; otherwise text is null.
		/// </summary>
		static bool DownloadText(out string text, string url, string regexpPattern, Encoding enc)
		{
			Regex regexp = new Regex(regexpPattern, RegexOptions.Compiled | RegexOptions.Singleline);

			string htmlContent = DownloadText(url, enc);

			if (regexp.IsMatch(htmlContent))
			{
				Match match = regexp.Match(htmlContent);
				if (match.Groups.Count > 1)
				{
					text = match.Groups[1].Value;
					return true;
				}
			}

			text = null;
			return false;
		}

		public static string DownloadText(string url, string regexpPattern, Encoding enc)
		{
			string text;
			if (!DownloadText(out text, url, regexpPattern, enc))
				throw new ApplicationException("下载内容不符合正则表达式的要求");
	
			return text;
		}

		/// <summary>
		/// Tries each pattern in order, downloading the page again for each attempt, and throws
		/// when none yields a capture or the array is empty.
		/// </summary>
		public static string DownloadText(string url, string[] regexpPatterns, Encoding enc)
		{
			string text;
			foreach (string regexpPattern in regexpPatterns)
			{
				if (DownloadText(out text, url, regexpPattern, enc))
					return text;
			}
			
			throw new ApplicationException("下载内容不符合正则表达式的要求");
		}

		/// <summary>
		/// Begin keywords are searched forward, each from the previous hit, and end keywords
		/// backward, so for "xx&lt;b&gt;Hi&lt;/b&gt;yy" with begin {"&lt;b&gt;"} and end
		/// {"&lt;/b&gt;"}, start is 2, end is 7 and the result is "&lt;b&gt;Hi", with the begin
		/// keyword included.
		/// </summary>
		public static string DownloadText(string url, string[] beginKeywords, string[] endKeywords, Encoding enc)
		{
			string text = DownloadText(url, enc);
	
			int start = 0;
			foreach (string s in beginKeywords)
			{
				start = text.IndexOf(s, start);
			}

			int end = text.Length;
			foreach (string s in endKeywords)
			{
				end = text.LastIndexOf(s, end);
			}
	
			return text.Substring(start, end - start);
		}
		
		/// <summary>
		/// Null makes the extension come from the response.
		/// </summary>
		public static HtmlObject DownloadObject(string url, string baseUrl, string localPath)
		{
			return DownloadObject(url, baseUrl, localPath, null);
		}
		
		/// <summary>
		/// Checks known types as substrings of the lowercased header in a fixed order, so
		/// "image/JPEG; x" gives ".jpg". Unrecognised types use the URL's extension, or else
		/// ".tmp".
		/// </summary>
		static string GetFileExtensionFromContentType(Uri uri, string contentType)
		{
			contentType = contentType.ToLower();
		
			if (contentType.IndexOf("image/gif")!=-1) return ".gif";

			if (contentType.IndexOf("image/jpeg")!=-1) return ".jpg";

			if (contentType.IndexOf("application/x-shockwave-flash")!=-1) return ".swf";
			
			if (contentType.IndexOf("audio/mpeg") != -1)
			{
				string fileName = uri.AbsolutePath;
				int j = fileName.LastIndexOf('.');
				if (j != -1)
				{
					return fileName.Substring(j);
				}
				return ".mp3";
			}
			
			if (contentType.IndexOf("image/bmp")!=-1) return ".bmp";
			
			if (contentType.IndexOf("text/html")!=-1) return ".html";

			//其他无法识别的类型，尝试使用url中自带的文件扩展名
			{
				string fileName = uri.AbsolutePath;
				int j = fileName.LastIndexOf('.');
				if (j != -1)
				{
					return fileName.Substring(j);
				}
			}
			return ".tmp";
		}
		
		public static HtmlObject DownloadObject(string url, string baseUrl, string localPath, string fileExtension)
		{
			HtmlObject htmlObject = new HtmlObject();

			int index = baseUrl.LastIndexOfAny("/\\".ToCharArray());
			string absolutePath = (index == -1) ? baseUrl + "/" : baseUrl.Substring(0, index + 1);
			string absoluteUrl = (url.ToLower().StartsWith(@"http://")) ? url : new Uri(new Uri(absolutePath), url).AbsoluteUri;
		
			HttpWebResponse response = null;
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(absoluteUrl);
			request.Method = "GET";
			request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; )";
			request.Referer = baseUrl;
			request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			request.Timeout = 20 * 1000;
			request.AllowAutoRedirect = true;
			try
			{
				response = (HttpWebResponse)request.GetResponse();

				if (fileExtension == null)
					fileExtension = GetFileExtensionFromContentType(response.ResponseUri, response.ContentType);
				
				Debug.Assert(fileExtension != null);

				// Named from the lowercased original url, so the same url always maps to the same
				// path, and Create overwrites an existing file.
				FileInfo fi = new FileInfo(
					Path.Combine(localPath, Welvato.Utils.StringUtil.GetMD5HashedString(url.ToLower()) + fileExtension) );
				htmlObject.LocalFileInfo = fi;
				htmlObject.ContentType = response.ContentType;
				
				using (FileStream fs = fi.Create())
				{
					Stream httpReader = response.GetResponseStream();
					byte[] chunk = new byte[1024 * 10];
					int readBytes = 0;
					while ((readBytes = httpReader.Read(chunk, 0, chunk.Length)) != 0)
					{
						fs.Write(chunk, 0, readBytes);
					}
				}

				return htmlObject;
			}
			catch (Exception ex)
			{
				throw new ApplicationException("下载内容出错", ex);
			}
			finally
			{
				if (response!=null)
				{
					response.Close();
					response = null;
				}

				if (request!=null)
				{
					request = null;
				}
			}
		}
	}
}
