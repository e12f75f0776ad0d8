namespace Updater.DataContractModels
{
	using System.Runtime.Serialization;

	/// <summary>
	/// UpdateInfo.xml с сервера патчей
	/// </summary>
	[DataContract(Name = "UpdateInfo", Namespace = "")]
	public class UpdateInfoModel
	{
		/// <summary>
		/// Root folder of the patch; its Name becomes the server-side prefix of every file path.
		/// </summary>
		[DataMember]
		public FolderModel Folder { get; set; }
	}
}
