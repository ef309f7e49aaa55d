using System;
using System.Web;

namespace YoutubeDownloaderWPF {
	// one item of url_encoded_fmt_stream_map, such like “itag=18&url=http%3A%2F%2F...&sig=...&type=video%2Fmp4%3B+codecs%3D...”
	public class YoutubeVideoFile {
		// the file's address, with its signature added
		public string Url { get; set; }

		// the file's extension, taken from its mime type: “video/mp4” gives “mp4”, “video/x-flv” gives “flv”
		public string Format { get; set; }

		public static YoutubeVideoFile FromFormatStreamMapItem(string item) {
			var values = HttpUtility.ParseQueryString(item);
			var signature = values["sig"] ?? values["signature"];
			// only an encrypted signature (“s”) came with the item: the file can't be fetched
			if (signature == null && values["s"] != null)
				throw new YoutubeVideoEncryptedSignatureException();

			var url = values["url"];
			if (signature != null)
				url += (url.Contains("?") ? "&" : "?") + "signature=" + signature;

			var subtype = values["type"].Split(';')[0].Split('/')[1].Trim();
			return new YoutubeVideoFile {
				Url = url,
				Format = subtype.StartsWith("x-") ? subtype.Substring(2) : subtype == "3gpp" ? "3gp" : subtype
			};
		}
	}
}
