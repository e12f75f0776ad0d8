/*
 * Mirrors the patch folder tree under the game folder, depth first, creating one directory per
 * subfolder.
 */
namespace Updater.UtillsClasses
{
	using DataContractModels;
	using System.IO;

	public static class FolderUtills
	{
		/// <summary>
		/// Создать подпапки патча в папке игры
		/// </summary>
		public static void CheckOrCreateFolders(FolderModel folder, string rootPath)
		{
			// The root folder itself is never created. A null Folders list throws, and
			// CreateDirectory leaves existing folders as they are.
			foreach (var child in folder.Folders)
			{
				var path = Path.Combine(rootPath, child.Name);
				Directory.CreateDirectory(path);
				CheckOrCreateFolders(child, path);
			}
		}
	}
}
