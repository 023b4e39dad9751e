/*
 * A loopback HTTP server and xUnit tests that pin down how Downloader turns pages into text and
 * saves linked objects to files. Each test gets its own DownloaderTests instance, so its own
 * TestServer and temporary folder, both removed in Dispose. A test registers pages with Page,
 * calls Downloader against server.Url, then checks the returned text, the saved file's name and
 * bytes, or the Referer the server last saw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BLogSaver;
using Xunit;

namespace BLogSaver.Tests
{
	/// <summary>A small web server on 127.0.0.1 at a free port, serving the pages a test sets.</summary>
	sealed class TestServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly Dictionary<string, (int status, string type, byte[] body, string location)> pages = new();
		public readonly string Url;
		public string LastReferer;

		public TestServer()
		{
			// Binding to port 0 lets the OS choose a free port. The probe is stopped so that
			// HttpListener can take that port under the same URL.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			// The serve loop runs in the background, so the constructor returns with the server
			// already accepting requests.
			Task.Run(Serve);
		}

		public void Page(string path, string type, byte[] body, int status = 200, string location = null)
		{
			// A later call for the same path replaces the earlier entry, which lets a test change
			// a page's body between downloads.
			pages[path] = (status, type, body, location);
		}

		async Task Serve()
		{
			while (true)
			{
				HttpListenerContext c;
				// Once Dispose closes the listener, GetContextAsync throws and the loop ends.
				try { c = await listener.GetContextAsync(); }
				catch (Exception) { return; }
				// Set for every request, including 404s, so it always holds the most recent
				// request's header.
				LastReferer = c.Request.Headers["Referer"];
				// Lookup is by AbsolutePath, so a query is ignored: "dir/b.png?x=1" is served from
				// "/dir/b.png".
				if (pages.TryGetValue(c.Request.Url.AbsolutePath, out var page))
				{
					c.Response.StatusCode = page.status;
					c.Response.ContentType = page.type;
					// Together with a 3xx status this sends a Location header. The redirect test
					// uses it.
					if (page.location != null) c.Response.RedirectLocation = page.location;
					c.Response.OutputStream.Write(page.body);
				}
				else
				{
					c.Response.StatusCode = 404;
				}
				c.Response.Close();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}

	public class DownloaderTests : IDisposable
	{
		/// <summary>
		/// Nested divs and a newline inside the inner one. Several cuts below only give the
		/// expected text if they match across lines and stop at the first closing tag.
		/// </summary>
		const string Page = "<title>T</title>\n<div id=a>x<div id=b>MID\nEND</div>y</div>";
		readonly TestServer server = new TestServer();
		readonly string folder = Directory.CreateTempSubdirectory().FullName;
		string PageUrl => server.Url + "p.html";

		public void Dispose()
		{
			server.Dispose();
			Directory.Delete(folder, true);
		}

		static string Md5(string s)
		{
			return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
		}

		[Fact]
		public void DownloadText_DecodesWholePageWithGivenEncoding_NullFallsBackToDefault()
		{
			byte[] body = Encoding.UTF8.GetBytes("博客 café");
			server.Page("/p.html", "text/html", body);
			Assert.Equal("博客 café", Downloader.DownloadText(PageUrl, Encoding.UTF8));
			Assert.Equal(Encoding.Latin1.GetString(body), Downloader.DownloadText(PageUrl, Encoding.Latin1));
			// A null encoding is expected to decode the same way as Encoding.Default.
			Assert.Equal(Encoding.Default.GetString(body), Downloader.DownloadText(PageUrl, (Encoding)null));
		}

		[Fact]
		public void FailedRequest_ThrowsApplicationExceptionWithWebExceptionInside()
		{
			ApplicationException text = Assert.Throws<ApplicationException>(() => Downloader.DownloadText(server.Url + "missing", Encoding.UTF8));
			Assert.IsType<WebException>(text.InnerException);
			ApplicationException obj = Assert.Throws<ApplicationException>(() => Downloader.DownloadObject("missing.png", PageUrl, folder));
			Assert.IsType<WebException>(obj.InnerException);
		}

		[Fact]
		public void DownloadText_Regex_ReturnsGroupOneAcrossLines_NoMatchOrNoGroupThrows()
		{
			server.Page("/p.html", "text/html", Encoding.UTF8.GetBytes(Page));
			Assert.Equal("MID\nEND", Downloader.DownloadText(PageUrl, "<div id=b>(.*?)</div>", Encoding.UTF8));
			Assert.Throws<ApplicationException>(() => Downloader.DownloadText(PageUrl, "<span>(.*)</span>", Encoding.UTF8));
			// The pattern matches but has no capture group, and that also throws.
			Assert.Throws<ApplicationException>(() => Downloader.DownloadText(PageUrl, "<title>.*</title>", Encoding.UTF8));
		}

		[Fact]
		public void DownloadText_Patterns_FirstMatchWithGroupWins_NoneThrows()
		{
			server.Page("/p.html", "text/html", Encoding.UTF8.GetBytes(Page));
			string[] patterns = { "<span>(.*)</span>", "<title>.*</title>", "<title>(.*)</title>", "<div id=b>(.*?)</div>" };
			// Patterns are tried in order. The first has no match and the second has no group, so
			// the third gives "T" before the fourth is reached.
			Assert.Equal("T", Downloader.DownloadText(PageUrl, patterns, Encoding.UTF8));
			Assert.Throws<ApplicationException>(() => Downloader.DownloadText(PageUrl, new[] { "<span>(.*)</span>", "<title>.*</title>" }, Encoding.UTF8));
		}

		[Fact]
		public void DownloadText_Keywords_CutsFromLastBeginKeptToLastEndLeftOut_InListedOrder()
		{
			server.Page("/p.html", "text/html", Encoding.UTF8.GetBytes(Page));
			string[] begin = { "id=a", "<div" };
			string[] end = { "y</div>", "</div>" };
			// Trace: "id=a" narrows to "id=a>x<div id=b>…". Then "<div" narrows to "<div
			// id=b>MID\nEND</div>y</div>". The end keywords in turn leave "<div id=b>MID\nEND".
			Assert.Equal("<div id=b>MID\nEND", Downloader.DownloadText(PageUrl, begin, end, Encoding.UTF8));
		}

		[Fact]
		public void DownloadText_Config_CutsWithItsKeywordsAndEncoding_UnsetGivesWholePage()
		{
			byte[] body = Encoding.Latin1.GetBytes("<p>café</p>");
			server.Page("/p.html", "text/html", body);
			DownloadConfig config = new DownloadConfig();
			// With no keywords and no encoding set, the whole page comes back decoded with
			// Encoding.Default.
			Assert.Equal(Encoding.Default.GetString(body), Downloader.DownloadText(PageUrl, config));
			config.BeginKeywords = new[] { "<p>" };
			config.EndKeywords = new[] { "</p>" };
			config.ContentEncoding = Encoding.Latin1;
			// Latin-1 reads é as its single byte. "<p>" stays in the result and "</p>" is cut off.
			Assert.Equal("<p>café", Downloader.DownloadText(PageUrl, config));
		}

		[Fact]
		public void DownloadObject_SavesRelativeUrlUnderHashedNameWithTypeExtension_ReplacingOldFile_RootRelativeFromHost()
		{
			byte[] body = new byte[25000];
			new Random(1).NextBytes(body);
			server.Page("/blog/Img/A.jpg", "Image/JPEG; name=a", body);
			HtmlObject hy = Downloader.DownloadObject("Img/A.jpg", server.Url + "blog/post.html", folder);
			// The name is the MD5 of the URL as given, lowercased, plus ".jpg". So the content
			// type is read without regard to case or its parameters.
			Assert.Equal(Path.Combine(folder, Md5("img/a.jpg") + ".jpg"), hy.LocalFileInfo.FullName);
			Assert.Equal(body, File.ReadAllBytes(hy.LocalFileInfo.FullName));
			Assert.Equal("Image/JPEG; name=a", hy.ContentType);
			Assert.Equal(server.Url + "blog/post.html", server.LastReferer);
			server.Page("/blog/Img/A.jpg", "image/jpeg", new byte[] { 5 });
			hy = Downloader.DownloadObject("Img/A.jpg", server.Url + "blog/post.html", folder);
			Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(hy.LocalFileInfo.FullName));
			server.Page("/top.gif", "image/gif", new byte[] { 6 });
			// A root-relative URL resolves from the host, not from "/blog/".
			hy = Downloader.DownloadObject("/top.gif", server.Url + "blog/post.html", folder);
			Assert.Equal(new byte[] { 6 }, File.ReadAllBytes(hy.LocalFileInfo.FullName));
		}

		[Fact]
		public void DownloadObject_CallersExtensionBeatsContentType()
		{
			server.Page("/a.jpg", "image/jpeg", new byte[] { 1, 2 });
			HtmlObject hy = Downloader.DownloadObject(server.Url + "a.jpg", server.Url, folder, ".bin");
			// The caller's extension replaces the ".jpg" that the content type would give. The
			// hash is taken over the lowercased absolute URL.
			Assert.Equal(Md5((server.Url + "a.jpg").ToLower()) + ".bin", hy.LocalFileInfo.Name);
		}

		[Fact]
		public void Redirect_FollowedByDownloadObject_NotByDownloadText()
		{
			server.Page("/old", "text/plain", Encoding.UTF8.GetBytes("moved"), 302, "/new.gif");
			server.Page("/new.gif", "image/gif", new byte[] { 7, 8, 9 });
			// DownloadText returns the 302 body itself, while DownloadObject saves the redirect
			// target. The file is still named from the first URL, with the extension from the
			// target's type.
			Assert.Equal("moved", Downloader.DownloadText(server.Url + "old", Encoding.UTF8));
			HtmlObject hy = Downloader.DownloadObject(server.Url + "old", server.Url, folder);
			Assert.Equal(Md5(server.Url + "old") + ".gif", hy.LocalFileInfo.Name);
			Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(hy.LocalFileInfo.FullName));
		}

		[Fact]
		public void DownloadObject_UnknownOrAudioType_TakesExtensionFromUrlPath()
		{
			// For these types the extension comes from the URL path. Without one, octet-stream
			// gives ".tmp" and audio/mpeg gives ".mp3".
			var cases = new[] {
				("dir/b.png?x=1", "application/octet-stream", ".png"),
				("dir/noext", "application/octet-stream", ".tmp"),
				("song.mp2", "audio/mpeg", ".mp2"),
				("play", "audio/mpeg", ".mp3") };
			foreach (var (url, type, extension) in cases)
			{
				server.Page("/" + url.Split('?')[0], type, new byte[] { 1 });
				HtmlObject hy = Downloader.DownloadObject(url, PageUrl, folder);
				Assert.Equal(Md5(url) + extension, hy.LocalFileInfo.Name);
			}
		}
	}
}
