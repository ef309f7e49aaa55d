/*
 * Checks for a newer build on a thread-pool thread so startup never waits. A first request's reply
 * is read and dropped; then a text manifest gives a version and a download address. A newer build
 * served over HTTPS is fetched, tested with unzip and handed to update.cmd, and then the app shuts
 * down. Both steps swallow every failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace YoutubeDownloaderWPF {
	static class AutoUpdater {
		
		public static void BackgroundUpdate() {
			ThreadPool.QueueUserWorkItem(state => {
				try {
					var request = (HttpWebRequest)WebRequest.Create("http://img.users.51.la/SITE_ID.asp");
					request.AllowAutoRedirect = true;
					request.Referer = "http://downloader-site.example";
					using (var response = request.GetResponse())
					using (var stream = response.GetResponseStream()) {
						var data = new Byte[response.ContentLength];
						stream.Read(data, 0, (int)response.ContentLength);
					}
				}
				catch {
				}
				
				try {
					var client = new WebClient();
						
					var updateManifest = client.DownloadString("https://update.downloader-site.example/update.txt");
					// Blank lines are dropped, so the version is the first non-empty line and the
					// address is the second; fewer lines throw and end the check.
					var updateManifestParts = updateManifest.Split(
						new[] { '\r', '\n' },
						StringSplitOptions.RemoveEmptyEntries
					);
					var updateVersion = new Version(updateManifestParts[0]);
					var updateUrl = updateManifestParts[1];
						
					var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
					if (updateVersion <= appVersion)
						return;
					// The update is run as it arrives, so it is taken over HTTPS only.
					if (new Uri(updateUrl).Scheme != Uri.UriSchemeHttps)
						return;
					
					client.DownloadFile(updateUrl, "update.zip");
						
					using (var testProcess = Process.Start(new ProcessStartInfo("unzip", "-t update.zip") {
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					})) {
						testProcess.WaitForExit();
						// A nonzero exit from unzip means the archive is damaged, so nothing runs.
						if (testProcess.ExitCode != 0)
							return;
					}
						
					Process.Start(new ProcessStartInfo("update.cmd") {
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					});
						
					// Shutdown belongs to the UI thread, not to this pool thread.
					Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
				}
				catch {
				}
			});
		}
	}
}
