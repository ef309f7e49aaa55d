/*
 * Models one file download as a bindable row. Each task owns a WebClient whose progress and
 * completion events drive the Progress, state image and button visibility properties. The setters
 * raise PropertyChanged only when a value really changes, and the bound UI follows. Video and File
 * must be set before Start begins the asynchronous download; Cancel ends the download through the
 * same completion handler.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows;

namespace YoutubeDownloaderWPF {
	public class DownloadTask: INotifyPropertyChanged {
		WebClient client = new WebClient();
		int progress;
		string stateImageSource;
		Visibility cancelButtonVisibility;
		/// <summary>
		/// Cancel visibility defaults to Visible, the enum's zero value, while Open stays hidden
		/// until a download succeeds.
		/// </summary>
		Visibility openButtonVisibility = Visibility.Hidden;

		public YoutubeVideo Video { get; set; }

		public YoutubeVideoFile File { get; set; }

		public string FileName {
			// For example, a Video.FileName of "MyClip" and a Format of "mp4" give "MyClip.mp4".
			// This path is relative to the working directory, where Start saves the file and Open
			// looks for it.
			get { return string.Format("{0}.{1}", Video.FileName, File.Format); }
		}

		public int Progress {
			get { return progress; }
			set {
				if (progress != value) {
					progress = value;
					NotifyPropertyChanged("Progress");
				}
			}
		}

		public string StateImageSource {
			get { return stateImageSource; }
			set {
				if (stateImageSource != value) {
					stateImageSource = value;
					NotifyPropertyChanged("StateImageSource");
				}
			}
		}

		public Visibility CancelButtonVisibility {
			get { return cancelButtonVisibility; }
			set {
				if (cancelButtonVisibility != value) {
					cancelButtonVisibility = value;
					NotifyPropertyChanged("CancelButtonVisibility");
				}
			}
		}

		public Visibility OpenButtonVisibility {
			get { return openButtonVisibility; }
			set {
				if (openButtonVisibility != value) {
					openButtonVisibility = value;
					NotifyPropertyChanged("OpenButtonVisibility");
				}
			}
		}

		public DownloadTask() {
			client.DownloadProgressChanged += client_DownloadProgressChanged;
			client.DownloadFileCompleted += client_DownloadFileCompleted;
			StateImageSource = "Resources/Waiting.png";
		}

		void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
			Progress = e.ProgressPercentage;
		}

		void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
			// A cancelled download and a failed one both end here and show the same failed state.
			if (e.Cancelled || e.Error != null) {
				StateImageSource = "Resources/Failed.png";
				CancelButtonVisibility = Visibility.Hidden;
			} else {
				StateImageSource = "Resources/Completed.png";
				CancelButtonVisibility = Visibility.Hidden;
				OpenButtonVisibility = Visibility.Visible;
			}
		}

		public void Start() {
			client.DownloadFileAsync(new Uri(File.Url), FileName);
			StateImageSource = "Resources/InProgress.png";
		}

		public void Cancel() {
			client.CancelAsync();
		}
		
		public event PropertyChangedEventHandler PropertyChanged;
		void NotifyPropertyChanged(string propertyName) {
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
