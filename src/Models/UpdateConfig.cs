/*
 * Holds the updater's settings: a version number, a self-update path, a patch path, a window title
 * and several links. No code here reads or checks them.
 */
namespace Updater.Models
{
	/// <summary>
	/// Настройки апдейтера
	/// </summary>
	public class UpdateConfig
	{
		public int UpdaterVersion { get; set; }
		public string SelfUpdatePath { get; set; }
		public string PatchPath { get; set; }
		public string UpdaterTitle { get; set; }
		public string SiteLink { get; set; }
		public string RegLink { get; set; }
		public string DonationLink { get; set; }
		public string DiscordLink { get; set; }
		public string SupportLink { get; set; }
	}
}
