/*
 * Tests that parsing of hand-built video info pages yields the expected video and file details.
 * Item builds one stream map entry, and Page comma-joins entries into the page's
 * url_encoded_fmt_stream_map, alongside fixed id, length and view count values.
 */
using System.Web;
using Xunit;
using YoutubeDownloaderWPF;

namespace YoutubeDownloader.Tests;

public class WpfProgramTests
{
    private static string Item(string url, string type, string signature = "sig=ABC") =>
        $"itag=18&url={HttpUtility.UrlEncode(url)}&{signature}&type={HttpUtility.UrlEncode(type)}";

    private static string Page(string title, params string[] items) =>
        $"status=ok&video_id=V0JB2gJAYbc&title={HttpUtility.UrlEncode(title)}&thumbnail_url={HttpUtility.UrlEncode("http://i.ytimg.com/vi/V0JB2gJAYbc/1.jpg")}" +
        $"&length_seconds=212&author=someone&view_count=1234&url_encoded_fmt_stream_map={HttpUtility.UrlEncode(string.Join(",", items))}";

    [Fact]
    public void VideoInfoPage_GivesIdTitleCleanFileNameAndEveryFile()
    {
        var video = YoutubeVideo.FromVideoInfoPage(Page("A: b/c? \"d\"",
            Item("http://host/videoplayback?id=1", "video/mp4; codecs=\"avc1.42001E, mp4a.40.2\""),
            Item("http://host/videoplayback?id=2", "video/x-flv")));
        // The expected file name keeps only letters from the title, so "A: b/c? \"d\"" becomes
        // "Abcd".
        Assert.Equal(("V0JB2gJAYbc", "A: b/c? \"d\"", "Abcd", 212L, 1234L), (video.Id, video.Title, video.FileName, video.Length, video.ViewCount));
        Assert.Equal(new[] { "mp4", "flv" }, video.Files.Select(file => file.Format));
        // A title of punctuation alone leaves nothing, so the file name is expected to fall back
        // to the video id.
        Assert.Equal("V0JB2gJAYbc", YoutubeVideo.FromVideoInfoPage(Page(":?/", Item("http://host/v?id=1", "video/webm"))).FileName);
    }

    [Fact]
    public void FormatStreamMapItem_AddsThePlainSignatureAndRefusesAnEncryptedOne()
    {
        var file = YoutubeVideoFile.FromFormatStreamMapItem(Item("http://host/videoplayback?id=1", "video/3gpp; codecs=\"mp4v\""));
        // The plain sig=ABC value is expected to be appended as &signature=ABC, and video/3gpp is
        // expected to give the format 3gp.
        Assert.Equal(("http://host/videoplayback?id=1&signature=ABC", "3gp"), (file.Url, file.Format));
        // An s= parameter in place of sig= marks an encrypted signature and is expected to throw.
        Assert.Throws<YoutubeVideoEncryptedSignatureException>(() => YoutubeVideoFile.FromFormatStreamMapItem(Item("http://host/v?id=1", "video/mp4", "s=ENCRYPTED")));
    }
}
