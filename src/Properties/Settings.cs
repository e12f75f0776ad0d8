/*
 * Per-user settings saved through ApplicationSettingsBase: the interface language as an int and
 * the game folder path. They default to 0 and an empty string.
 */
namespace Updater.Properties
{
	using System.Configuration;

	/// <summary>
	/// Настройки пользователя: язык (0 - RUS, 1 - ENG) и папка игры
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// One shared instance, wrapped by Synchronized so that access from several threads is
		/// serialized.
		/// </summary>
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		[UserScopedSetting]
		[DefaultSettingValue("0")]
		public int Lang
		{
			get { return (int)this["Lang"]; }
			set { this["Lang"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string SavePath
		{
			get { return (string)this["SavePath"]; }
			set { this["SavePath"] = value; }
		}
	}
}
