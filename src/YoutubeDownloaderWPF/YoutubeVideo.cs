/*
 * Parses a YouTube video-info reply, which is a URL-encoded query string, into a YoutubeVideo with
 * its title, thumbnail, length, author, view count and downloadable files. The title also yields
 * the file name used when saving downloads.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace YoutubeDownloaderWPF {
	//原始数据地址：http://www.youtube.com/get_video_info?&video_id={0}&el=detailpage&ps=default&eurl=&gl=US&hl=en
	public class YoutubeVideo {
		const string GetVideoInfoUrlTemplate = "http://www.youtube.com/get_video_info?&video_id={0}&el=detailpage&ps=default&eurl=&gl=US&hl=en";

		public string Url { get; set; }
		// record the request url， like “http://www.youtube.com/watch?v=V0JB2gJAYbc”， where sign “V0JB2gJAYbc” is the video's ID
		public string Id { get; set; }
		
		public string Title { get; set; }
		public string FileName { get; set; }

		// the url is such like : “http://i.ytimg.com/vi/V0JB2gJAYbc/1.jpg”
		public string ThumbnailUrl { get; set; }

		// video length, in seconds.
		public long Length { get; set; }
		
		public string Author { get; set; }
		public long ViewCount { get; set; }

		public YoutubeVideoFile[] Files { get; set; }

		public static YoutubeVideo FromVideoInfoPage(string page) {
			var video = new YoutubeVideo();
			// To collect url characters, it will return a collection store with a series of data separated by “&” sign 
			var pageValues = HttpUtility.ParseQueryString(page);
			video.Id = pageValues["video_id"];
			video.Title = pageValues["title"];
			// Strips the characters Windows forbids in file names, plus spaces and tabs, so "My
			// Clip: Part 1" becomes "MyClipPart1". A title made only of such characters falls back
			// to the ID.
			video.FileName = Regex.Replace(video.Title, @"[:*?""<>|\\/ \t]", string.Empty);
			if (string.IsNullOrEmpty(video.FileName))
				video.FileName = video.Id;
			video.ThumbnailUrl = pageValues["thumbnail_url"];
			// A missing or non-numeric length or view count makes long.Parse throw, and the caller
			// reports the error.
			video.Length = long.Parse(pageValues["length_seconds"]);
			video.Author = pageValues["author"];
			video.ViewCount = long.Parse(pageValues["view_count"]);
			
			// Each comma-separated entry describes one file and is parsed in order, so Files keeps
			// the order of the reply.
			var fileItems = pageValues["url_encoded_fmt_stream_map"].Split(',');
			video.Files = new YoutubeVideoFile[fileItems.Length];
			for (var i = 0; i < fileItems.Length; i++)
				video.Files[i] = YoutubeVideoFile.FromFormatStreamMapItem(fileItems[i]);

			return video;
		}
	}

	public class YoutubeVideoEncryptedSignatureException: Exception {}
}
