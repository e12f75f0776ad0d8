namespace Updater.DataContractModels
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Path and SavePath have no DataMember, so they never come from the XML; GetAllFileInfos fills
	/// them in.
	/// </summary>
	[DataContract(Name = "File", Namespace = "")]
	public class FileModel
	{
		[DataMember(Order = 0)]
		public string Name { get; set; }

		[DataMember(Order = 1)]
		public long Size { get; set; }

		/// <summary>
		/// MD5 файла
		/// </summary>
		[DataMember(Order = 2)]
		public string Hash { get; set; }

		/// <summary>
		/// Папка на сервере, от корневой папки патча
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// Папка в игре, без корневой папки патча
		/// </summary>
		public string SavePath { get; set; }
	}
}
