namespace YouTubeDownloader
{
    /// <summary>
    /// A video's title and its direct file address, as read from its page.
    /// </summary>
    public class YouTubeURLandTitle
    {
        private string title;
        private string url;

        public YouTubeURLandTitle(string title, string url)
        {
            this.title = title;
            this.url = url;
        }

        public string getTitle()
        {
            return title;
        }

        public string getURL()
        {
            return url;
        }
    }
}
