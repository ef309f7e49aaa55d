/*
 * Fetches a video page and scans it line by line for the line starting "var swfArgs" and the title
 * line, then builds a direct video URL from values in the swfArgs text. Any exception while
 * fetching or reading makes getUrlAndTitle return null. If required values are missing, it still
 * returns an object, whose URL is null.
 */
using System;
using System.Net;
using System.IO;

namespace YouTubeDownloader
{
    class YouTubeURLParser
    {
        public static YouTubeURLandTitle getUrlAndTitle(string address)
        {
            try
            {
                HttpWebResponse response = null;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
                response = (HttpWebResponse)request.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    String line;
                    string title = "";
                    string swfArgs = "";
                    bool searchingVideoUrl = true;
                    bool searchingTitle = true;

                    // Reading stops as soon as both lines have been found, so the rest of the page
                    // is not read.
                    while ((searchingVideoUrl || searchingTitle) && (line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        
                        if(line.StartsWith("var swfArgs")){
                            swfArgs = line;
                            searchingVideoUrl = false;
                        }

                        if (searchingTitle && line.StartsWith("<title>"))
                        {
                            
                            // Works only when the whole title sits on one line: "<title>YouTube -
                            // My Clip</title>" becomes "My Clip".
                            title = line.Replace("<title>YouTube - ", "").Replace("</title>", "");
                            searchingTitle = false;
                        }

                    }
                    YouTubeURLandTitle info = new YouTubeURLandTitle(title, buildURL(swfArgs));

                    sr.Close();
                    return info;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }
            return null;
        }

        private static String buildURL(String swfArgs)
        {
            String videoID = tokensValue(swfArgs, "video_id");
            String fmtMap = tokensValue(swfArgs, "fmt_map");
            String token = tokensValue(swfArgs, "t");
            String base_yt_url = tokensValue(swfArgs, "BASE_YT_URL");


            if (videoID != null && token != null)
            {
                String videoURL = base_yt_url != null ? base_yt_url : "http://www.youtube.com/";
                videoURL = videoURL + "get_video?video_id=" + videoID + "&t=" + token;
                
                if (fmtMap!= null && fmtMap.StartsWith("6") && MainWindow.DOWNLOAD_HQ) //if hq flag is on append the extra info
                    videoURL = videoURL + "&fmt=6";
                return videoURL;
            }
                
            return null;
        }

        /// <summary>
        /// Finds "name": and returns the text between the next two double quotes, so for "t": "xyz"
        /// and name t it returns xyz. Not finding the name, or an exception from IndexOf or
        /// Substring, gives null.
        /// </summary>
        private static String tokensValue(String source, String token)
        {
            try
            {
                token = "\"" + token + "\": ";
                int location;
                int end = 50;

                if ((location = source.IndexOf(token)) > 1)
                {
                    location = source.IndexOf("\"", location + token.Length);
                    end = source.IndexOf("\"", location + 1);
                    return source.Substring(location + 1, end - (location + 1));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }
            return null;
        }
    }
}
