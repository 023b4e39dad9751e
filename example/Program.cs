using System;
using System.Text;
using BLogSaver;

namespace Example
{
	/// <summary>
	/// Usage: Example PAGE_URL BEGIN_KEYWORD END_KEYWORD OBJECT_URL FOLDER
	/// Prints the page's text between the keywords, then saves the object the page links to.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			DownloadConfig config = new DownloadConfig();
			config.BeginKeywords = new string[] { args[1] };
			config.EndKeywords = new string[] { args[2] };
			config.ContentEncoding = Encoding.UTF8;
			Console.WriteLine(Downloader.DownloadText(args[0], config));

			HtmlObject saved = Downloader.DownloadObject(args[3], args[0], args[4]);
			Console.WriteLine(saved.LocalFileInfo.FullName);
			Console.WriteLine(saved.ContentType);
		}
	}
}
