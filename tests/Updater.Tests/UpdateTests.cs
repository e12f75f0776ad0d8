/*
 * Exercises the download, folder and file-check helpers against a patch folder served over HTTP on
 * loopback. Each test gets fresh temporary patch and game folders and its own listener. Dispose
 * closes the listener and deletes both folders.
 */
namespace Updater.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading.Tasks;
	using Updater.Models;
	using Updater.UtillsClasses;
	using Xunit;

	/// <summary>
	/// The update rules on a patch folder served from 127.0.0.1
	/// </summary>
	public class UpdateTests : IDisposable
	{
		private readonly string _patch = Directory.CreateTempSubdirectory().FullName;
		private readonly string _game = Directory.CreateTempSubdirectory().FullName;
		private readonly HttpListener _listener = new HttpListener();
		private readonly string _url;

		public UpdateTests()
		{
			// Port 0 makes the OS pick a free port, which is read and then released so
			// HttpListener can bind it.
			var port = new TcpListener(IPAddress.Loopback, 0);
			port.Start();
			_url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
			port.Stop();
			_listener.Prefixes.Add(_url);
			_listener.Start();
			// Serve runs in the background until closing the listener makes GetContextAsync throw.
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (true)
			{
				var context = await _listener.GetContextAsync();
				var path = Path.Combine(_patch, context.Request.Url.AbsolutePath.TrimStart('/'));
				if (File.Exists(path))
				{
					context.Response.OutputStream.Write(File.ReadAllBytes(path));
				}
				else
				{
					// WebClient turns this 404 into the WebException the second test expects.
					context.Response.StatusCode = 404;
				}
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			_listener.Close();
			Directory.Delete(_patch, true);
			Directory.Delete(_game, true);
		}

		/// <summary>
		/// Lowercase hex, the form that CheckFile compares against.
		/// </summary>
		private static string Md5(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

		[Fact]
		public void ChecksGameFolderAgainstServedFileList()
		{
			var readme = Encoding.ASCII.GetBytes("Syrovik World");
			var ini = Encoding.ASCII.GetBytes("[Engine]");
			File.WriteAllText(Path.Combine(_patch, "UpdateInfo.xml"), $@"<UpdateInfo>
  <Folder>
    <Name>patch</Name>
    <Folders>
      <Folder>
        <Name>SyrovikSystem</Name>
        <Folders />
        <Files>
          <File><Name>l2.ini</Name><Size>{ini.Length}</Size><Hash>{Md5(ini)}</Hash></File>
        </Files>
      </Folder>
    </Folders>
    <Files>
      <File><Name>readme.txt</Name><Size>{readme.Length}</Size><Hash>{Md5(readme)}</Hash></File>
    </Files>
  </Folder>
</UpdateInfo>");

			var folder = DownloadUtills.GetUpdateInfo(_url).Folder;
			// Path keeps the root name while SavePath starts empty, so game paths drop it. Root
			// files come first.
			var files = UpdateUtills.GetAllFileInfos(folder, UpdateTypes.Quick, folder.Name);
			Assert.Equal(new[] { ("readme.txt", "patch", ""), ("l2.ini", Path.Combine("patch", "SyrovikSystem"), "SyrovikSystem") },
				files.Select(f => (f.Name, f.Path, f.SavePath)));

			// Only the subfolder is created; the root name is not.
			FolderUtills.CheckOrCreateFolders(folder, _game);
			Assert.Equal(new[] { Path.Combine(_game, "SyrovikSystem") }, Directory.GetDirectories(_game));

			var file = files[1];
			var path = Path.Combine(_game, "SyrovikSystem", "l2.ini");
			// The checks run in order: missing file, wrong size, then zero bytes of the right
			// size, which pass Quick but fail MD5 under Full or postCheck. Last, the real content
			// passes Full.
			Assert.False(UpdateUtills.CheckFile(_game, file, UpdateTypes.Quick, false));
			File.WriteAllBytes(path, new byte[ini.Length + 1]);
			Assert.False(UpdateUtills.CheckFile(_game, file, UpdateTypes.Quick, false));
			File.WriteAllBytes(path, new byte[ini.Length]);
			Assert.True(UpdateUtills.CheckFile(_game, file, UpdateTypes.Quick, false));
			Assert.False(UpdateUtills.CheckFile(_game, file, UpdateTypes.Full, false));
			Assert.False(UpdateUtills.CheckFile(_game, file, UpdateTypes.Quick, true));
			File.WriteAllBytes(path, ini);
			Assert.True(UpdateUtills.CheckFile(_game, file, UpdateTypes.Full, false));
		}

		[Fact]
		public void GetUpdateInfoThrowsWithoutFileList()
		{
			// No UpdateInfo.xml was written, so the server answers 404.
			Assert.Throws<WebException>(() => DownloadUtills.GetUpdateInfo(_url));
		}
	}
}
