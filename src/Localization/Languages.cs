/*
 * The two interface languages; LocString returns English only for Eng.
 */
namespace Updater.Localization
{
	public enum Languages
	{
		Rus,
		Eng
	}
}
