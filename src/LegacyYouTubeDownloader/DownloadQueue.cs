using System.Collections.Generic;

namespace YouTubeDownloader
{
    /// <summary>
    /// Thread-safe queue of download hashes. The queue monitor takes the next hash only while fewer
    /// than MAX_DOWNLOADS downloads run; each finished worker calls decrementQueue.
    /// </summary>
    public static class DownloadQueue
    {
        public const int MAX_DOWNLOADS = 3;

        private static readonly Queue<string> queue = new Queue<string>();
        private static readonly object sync = new object();
        private static int running;

        public static void addToQueue(string hash)
        {
            lock (sync)
            {
                queue.Enqueue(hash);
            }
        }

        /// <summary>
        /// Returns null when the queue is empty or the limit of running downloads is reached.
        /// </summary>
        public static string getNextDownload()
        {
            lock (sync)
            {
                if (queue.Count == 0 || running >= MAX_DOWNLOADS)
                    return null;
                running++;
                return queue.Dequeue();
            }
        }

        public static void decrementQueue()
        {
            lock (sync)
            {
                if (running > 0)
                    running--;
            }
        }
    }
}
