/*
 * Downloads the patch's UpdateInfo.xml from the server and deserializes it into UpdateInfoModel.
 */
namespace Updater.UtillsClasses
{
	using DataContractModels;
	using System.IO;
	using System.Net;
	using System.Runtime.Serialization;

	public static class DownloadUtills
	{
		/// <summary>
		/// Скачать и прочитать UpdateInfo.xml
		/// </summary>
		/// <param name="url">Папка патча на сервере</param>
		public static UpdateInfoModel GetUpdateInfo(string url)
		{
			// The whole body is read into memory before parsing, so an HTTP error such as 404
			// throws WebException before any XML is read.
			using (var wc = new WebClient())
			using (var stream = new MemoryStream(wc.DownloadData(Path.Combine(url, "UpdateInfo.xml"))))
			{
				return (UpdateInfoModel)new DataContractSerializer(typeof(UpdateInfoModel)).ReadObject(stream);
			}
		}
	}
}
