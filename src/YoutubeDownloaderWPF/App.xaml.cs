/*
 * Declares the WPF application class; its constructor adds no startup work.
 */
using System.Windows;

namespace YoutubeDownloaderWPF
{
	/// <summary>
	/// Application.xaml
	/// </summary>
	public partial class App : Application
	{
		public App()
		{
		}
	}
}
