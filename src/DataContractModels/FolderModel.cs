/*
 * Describes one node of the patch tree for DataContractSerializer: its name, then nested
 * subfolders, then files, in that element order.
 */
namespace Updater.DataContractModels
{
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[DataContract(Name = "Folder", Namespace = "")]
	public class FolderModel
	{
		[DataMember(Order = 0)]
		public string Name { get; set; }

		[DataMember(Order = 1)]
		public List<FolderModel> Folders { get; set; }

		[DataMember(Order = 2)]
		public List<FileModel> Files { get; set; }
	}
}
