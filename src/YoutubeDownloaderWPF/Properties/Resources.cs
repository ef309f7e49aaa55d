/*
 * Reads the program's texts by key from the embedded resource set
 * YoutubeDownloaderWPF.Properties.Resources, through one shared ResourceManager.
 */
using System.Resources;

namespace YoutubeDownloaderWPF.Properties {
	// the strings of Resources.resx
	internal static class Resources {
		static readonly ResourceManager manager = new ResourceManager("YoutubeDownloaderWPF.Properties.Resources", typeof(Resources).Assembly);

		/// <summary>
		/// Each read looks the key up again for the current UI culture, with the neutral resources
		/// as fallback; a missing key gives null.
		/// </summary>
		internal static string Error { get { return manager.GetString("Error"); } }
		internal static string Confirmation { get { return manager.GetString("Confirmation"); } }
		internal static string CopyrightProtected { get { return manager.GetString("CopyrightProtected"); } }
		internal static string DownloadVideoAgain { get { return manager.GetString("DownloadVideoAgain"); } }
		internal static string CancelDownload { get { return manager.GetString("CancelDownload"); } }
		internal static string ExitApplicationCancelTasksConfirmation { get { return manager.GetString("ExitApplicationCancelTasksConfirmation"); } }
	}
}
