using System.Text;

namespace BLogSaver
{
	/// <summary>
	/// What DownloadText needs to cut a page: the begin and end keywords, and the encoding of the
	/// page. Unset keywords cut nothing; an unset encoding falls back as DownloadText does.
	/// </summary>
	public class DownloadConfig
	{
		string[] beginKeywords = new string[0];
		string[] endKeywords = new string[0];
		Encoding contentEncoding = null;

		public string[] BeginKeywords
		{
			get { return beginKeywords; }
			set { beginKeywords = value; }
		}

		public string[] EndKeywords
		{
			get { return endKeywords; }
			set { endKeywords = value; }
		}

		public Encoding ContentEncoding
		{
			get { return contentEncoding; }
			set { contentEncoding = value; }
		}
	}
}
