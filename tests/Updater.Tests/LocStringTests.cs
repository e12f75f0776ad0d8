/*
 * Checks that one LocString instance follows changes to the global LangInfo.Lang without being
 * rebuilt.
 */
namespace Updater.Tests
{
	using Updater.Localization;
	using Xunit;

	public class LocStringTests
	{
		[Fact]
		public void FollowsCurrentLanguage()
		{
			var text = new LocString("Выход", "Exit");
			LangInfo.Lang = Languages.Eng;
			Assert.Equal("Exit", text.GetLocStr);
			// Leaves the static language at Rus, its initial value.
			LangInfo.Lang = Languages.Rus;
			Assert.Equal("Выход", text.GetLocStr);
		}
	}
}
