/*
 * Names the five states a queue entry can be in.
 */
namespace YoutubeDownloader;

internal enum QueueState
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}
