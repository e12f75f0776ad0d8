namespace Updater.Localization
{
	/// <summary>
	/// Строка на двух языках
	/// </summary>
	public class LocString
	{
		private readonly string _rus;
		private readonly string _eng;

		/// <summary>
		/// Text is chosen at each read, so raising PropertyChanged is enough to re-translate bound
		/// labels.
		/// </summary>
		public LocString(string rus, string eng)
		{
			_rus = rus;
			_eng = eng;
		}

		/// <summary>
		/// Текст на текущем языке
		/// </summary>
		public string GetLocStr => LangInfo.Lang == Languages.Eng ? _eng : _rus;
	}
}
