using System.Configuration;

namespace YoutubeDownloaderWPF.Properties {
	// the user's settings, kept between launches
	internal sealed class Settings : ApplicationSettingsBase {
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		// true until the first launch has opened the website
		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool FirstLaunch {
			get { return (bool)this["FirstLaunch"]; }
			set { this["FirstLaunch"] = value; }
		}
	}
}
