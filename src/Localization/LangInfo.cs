namespace Updater.Localization
{
	/// <summary>
	/// Текущий язык
	/// </summary>
	public static class LangInfo
	{
		/// <summary>
		/// Process-wide; every LocString reads it on each access. Defaults to Russian.
		/// </summary>
		public static Languages Lang { get; set; } = Languages.Rus;
	}
}
