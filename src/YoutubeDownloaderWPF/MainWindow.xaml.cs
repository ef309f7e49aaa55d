/*
 * Drives the main window. When the window gains focus, it reads a YouTube watch link from the
 * clipboard, requests that video's info page and shows the parsed video with its files. Each
 * chosen file becomes a DownloadTask row in an observable collection, newest first, and each row's
 * cancel and open buttons act on its own task. Only the current videoInfoClient's reply is shown.
 * Closing the window asks for confirmation while any task still shows its cancel button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace YoutubeDownloaderWPF
{
	/// <summary>
	/// MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		WebClient videoInfoClient = new WebClient();
		YoutubeVideo video;
		/// <summary>
		/// Bound to downloadsScrollViewer in the constructor, so inserts and removals appear in the
		/// list directly.
		/// </summary>
		ObservableCollection<DownloadTask> downloads = new ObservableCollection<DownloadTask>();
		string lastUrl;
		/// <summary>
		/// Set only by a press in the top strip, so dragging elsewhere in the window does not move
		/// it.
		/// </summary>
		bool dragging;


		public MainWindow()
		{
			AutoUpdater.BackgroundUpdate();
			
			InitializeComponent();

			videoInfoClient.DownloadStringCompleted += videoInfoClient_DownloadStringCompleted;
			
			downloadsScrollViewer.DataContext = downloads;

			// The flag is saved before the site opens, so the site opens only once even if that
			// launch fails.
			if (Properties.Settings.Default.FirstLaunch) {
				Properties.Settings.Default.FirstLaunch = false;
				Properties.Settings.Default.Save();
				Process.Start("http://downloader-site.example");
			}
		}

		// 窗口的激活事件方法；监测youtube链接检测，然后自动下载数据；
		// activated response function event
		// catching goal web url,and excute auto downloading goal files
		void Window_Activated(object sender, EventArgs e)
		{
			var url = Clipboard.GetText();

			if (url == lastUrl) // remember the last time the same
				return;
			// Lower-casing makes the check case-insensitive; an empty clipboard also fails it and
			// does nothing.
			if (!url.ToLower().Contains("youtube.com/watch?v="))
				return;
			urlLabel.Content = url;

			// 如果 videoInfoClient 中还存在内容的时候
			// if the videoInfoClient still have the memory data
			// a cancelled client stays busy until its completion arrives, so the new request takes a new client
			if (videoInfoClient.IsBusy) {
				videoInfoClient.CancelAsync();
				videoInfoClient = new WebClient();
				videoInfoClient.DownloadStringCompleted += videoInfoClient_DownloadStringCompleted;
			}

			try
			{
				
				// A malformed URL throws here and is ignored, which leaves lastUrl unchanged.
				var uri = new Uri(url);
				var queryValues = HttpUtility.ParseQueryString(uri.Query);
				var videoId = queryValues["v"];

				urlProgressBar.Visibility = Visibility.Visible;
				videoInfoClient.DownloadStringAsync(new Uri(string.Format("http://www.youtube.com/get_video_info?&video_id={0}&el=detailpage&ps=default&eurl=&gl=US&hl=en", videoId))); //<- get string
				// only a request that started counts as seen, so a failed one is tried again
				lastUrl = url;
			}
			catch { }
		}

		void videoInfoClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			if (sender != videoInfoClient) // a replaced request
				return;
			urlProgressBar.Visibility = Visibility.Hidden;

			if (e.Cancelled || e.Error != null || string.IsNullOrEmpty(e.Result)) //<- use async string, but in WebClient, not use byte
				return;

			try{ 
			       	video = YoutubeVideo.FromVideoInfoPage(e.Result);
				}
			catch (YoutubeVideoEncryptedSignatureException)
			{
				MessageBox.Show(Properties.Resources.CopyrightProtected, Properties.Resources.Error);
				return;
			}
			catch (Exception err)
			{
				MessageBox.Show(err.ToString(), Properties.Resources.Error);
				return;
			}

			videoStackPanel.DataContext = video;
			fileComboBox.SelectedIndex = 0;
			videoStackPanel.Visibility = Visibility.Visible;

		}
		
		void downloadButton_Click(object sender, RoutedEventArgs e)
		{
			// Matching is by video ID only, so any file of the same video counts. The older task
			// is cancelled but stays in the list and ends marked as failed.
			var duplicateTask = downloads.Where(d => d.Video.Id == video.Id).FirstOrDefault();
			if (duplicateTask != null) {
				if (MessageBox.Show(
				    	Properties.Resources.DownloadVideoAgain,
				    	Properties.Resources.Confirmation,
				    	MessageBoxButton.OKCancel
				    ) != MessageBoxResult.OK)
					return;
				
				duplicateTask.Cancel();
			}
			
			var task = new DownloadTask {
				Video = video,
				File = (YoutubeVideoFile)fileComboBox.SelectedItem,
				CancelButtonVisibility = Visibility.Visible,
				OpenButtonVisibility = Visibility.Hidden,
				Progress = 0
			};
			downloads.Insert(0, task);
			downloadsScrollViewer.Visibility = Visibility.Visible;
			task.Start();
		}

		void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(
				Properties.Resources.CancelDownload,
				Properties.Resources.Confirmation,
				MessageBoxButton.OKCancel
			    ) != MessageBoxResult.OK)
				return;
						
			// Each row's button carries its DownloadTask as DataContext, which is how the handler
			// finds the task.
			var button = (Button)sender;
			var task = (DownloadTask)button.DataContext;
			task.Cancel();
			downloads.Remove(task);
			
			if (downloads.Count == 0)
				downloadsScrollViewer.Visibility = Visibility.Hidden;
		}
		
		void openButton_Click(object sender, RoutedEventArgs e)
		{
			var button = (Button)sender;
			var task = (DownloadTask)button.DataContext;
			Process.Start(task.FileName);
		}

		void Window_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// The top 50 pixels act as a title bar for this window.
			if (e.MouseDevice.GetPosition(this).Y < 50)
				dragging = true;
		}

		void Window_MouseUp(object sender, MouseButtonEventArgs e)
		{
			dragging = false;
		}

		void Window_MouseMove(object sender, MouseEventArgs e)
		{
			// DragMove needs the left button held down, so it is called only while the button is
			// pressed.
			if (dragging && e.LeftButton == MouseButtonState.Pressed)
				DragMove();
		}

		void minizeButton_Click(object sender, RoutedEventArgs e)
		{
			this.WindowState = WindowState.Minimized;
		}
		
		void closeButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
		
		void Window_Closing(object sender, CancelEventArgs e)
		{
			// A visible cancel button marks a task that is still running; with no such task, or
			// after OK, the window closes.
			if (
				downloads.Where(d => d.CancelButtonVisibility == Visibility.Visible).FirstOrDefault() != null &&
				MessageBox.Show(
					Properties.Resources.ExitApplicationCancelTasksConfirmation,
					Properties.Resources.Confirmation,
					MessageBoxButton.OKCancel
				) != MessageBoxResult.OK
			)
				e.Cancel = true;
		}
		
		void siteLink_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("http://downloader-site.example");
		}
	}
}
