namespace Updater.UtillsClasses
{
	using DataContractModels;
	using Models;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Security.Cryptography;

	public static class UpdateUtills
	{
		/// <summary>
		/// Все файлы папки и её подпапок
		/// </summary>
		/// <param name="path">Путь папки на сервере</param>
		/// <param name="savePath">Путь папки в игре</param>
		public static List<FileModel> GetAllFileInfos(FolderModel folder, UpdateTypes type, string path, string savePath = "")
		{
			// Sets Path and SavePath on the deserialized objects themselves; a folder's own files
			// come before the files of its subfolders.
			var files = new List<FileModel>();
			foreach (var file in folder.Files)
			{
				file.Path = path;
				file.SavePath = savePath;
				files.Add(file);
			}
			foreach (var child in folder.Folders)
			{
				// Example: path "patch", savePath "" and child "data" give "patch\data" and
				// "data".
				files.AddRange(GetAllFileInfos(child, type, Path.Combine(path, child.Name), Path.Combine(savePath, child.Name)));
			}
			return files;
		}

		/// <summary>
		/// Файл на месте: размер, а при полной проверке и после распаковки ещё и MD5
		/// </summary>
		public static bool CheckFile(string rootPath, FileModel file, UpdateTypes type, bool postCheck)
		{
			// A missing file or a wrong size fails for any type; the hash is computed only for
			// Full or postCheck.
			var filePath = Path.Combine(rootPath, file.SavePath, file.Name);
			var info = new FileInfo(filePath);
			if (!info.Exists || info.Length != file.Size)
			{
				return false;
			}
			if (type != UpdateTypes.Full && !postCheck)
			{
				return true;
			}
			using (var md5 = MD5.Create())
			using (var stream = File.OpenRead(filePath))
			{
				// BitConverter yields "AB-01-..."; this gives "ab01...", compared
				// case-sensitively, so manifest hashes must be lowercase hex.
				return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() == file.Hash;
			}
		}
	}
}
