/*
 * Holds what DownloadObject records for a saved resource: its response content type and local
 * file.
 */
using System.IO;

namespace BLogSaver
{
    public class HtmlObject
    {
		string contentType = string.Empty;
		FileInfo localFileInfo = null;

		public string ContentType
		{
			get { return contentType; }
			set { contentType = value; }
		}

		public FileInfo LocalFileInfo
		{
			get { return localFileInfo; }
			set { localFileInfo = value; }
		}
    }
}
