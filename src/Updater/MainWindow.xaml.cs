/*
 * Runs a game-file updater window. On first render it checks a remote version number for a newer
 * updater, then starts a quick update pass on a pool thread. Each pass fetches the update
 * description, creates folders and checks every file. Files that fail the check go to a download
 * queue. A download worker and an unpack worker pass files between two queues under one lock, and
 * the waiting update thread is released through a TaskCompletionSource. Status, progress and speed
 * are exposed as notifying properties, with the window as its own DataContext, and commands enable
 * or disable themselves from IsBusy.
 */
namespace Updater
{
	using DataContractModels;
	using Ionic.Zip;
	using Localization;
	using Models;
	using Properties;
	using JetBrains.Annotations;
	using Updater.UtillsClasses;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Timers;
	using System.Windows;
	using System.Windows.Input;
	using System.Windows.Threading;
	using Timer = System.Timers.Timer;



	/// <summary>
	/// Логика взаимодействия для MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// TryFinish completes this with 1 once both workers have stopped, and a worker's
		/// cancellation handler completes it with 0. DownloadAndUnpacking blocks on its Task and
		/// recreates it for every run.
		/// </summary>
		private TaskCompletionSource<int> _tcsDownloadUnpucking = new TaskCompletionSource<int>();
		/// <summary>
		/// Files waiting to be downloaded. DownloadFiles drains it, and UnpackingFiles puts back
		/// any file whose check fails after extraction.
		/// </summary>
		private Queue<FileModel> _downloadQueue = new Queue<FileModel>();
		/// <summary>
		/// Downloaded archives waiting to be extracted. DownloadFiles fills it and UnpackingFiles
		/// drains it.
		/// </summary>
		private Queue<FileModel> _unpuckingQueue = new Queue<FileModel>();
		// Очереди и флаги IsDownload/IsUnpacking меняются под этой блокировкой
		private readonly object _queueLock = new object();
		/// <summary>
		/// Update overwrites this with the URL it is given, and DownloadFiles builds each remote
		/// archive path from it.
		/// </summary>
		private string _updateUrl = "https://files.gameserver.example/patch/";
		/// <summary>
		/// Starts as the application's base directory, and the constructor replaces it with the
		/// saved setting when that setting is not empty.
		/// </summary>
		private string _savePath = AppDomain.CurrentDomain.BaseDirectory;
		private bool _isLoading;
		/// <summary>
		/// Either worker sets this when a file fails, and DownloadAndUnpacking clears it. Update
		/// reads it to choose the success or the error text.
		/// </summary>
		private bool _hasError;
		/// <summary>
		/// StartUpdateTask replaces this for every run, and CancelCommand cancels whichever source
		/// is current.
		/// </summary>
		private CancellationTokenSource _cts = new CancellationTokenSource();
		/// <summary>
		/// The constructor reassigns this readonly field with the result of GetUpdateConfig.
		/// </summary>
		private readonly UpdateConfig _updateConfig = new UpdateConfig();
		/// <summary>
		/// ShowStandardBalloon creates this on demand, and it is disposed on double-click or when
		/// the application exits.
		/// </summary>
		private System.Windows.Forms.NotifyIcon _notifyIcon;

		/// <summary>
		/// Each text is built from a Russian string and then an English one, and its GetLocStr is
		/// what gets shown or logged.
		/// </summary>
		LocString _startText = new LocString("Готов к работе", "Ready to work");
		LocString _initText = new LocString("Инициализация", "Initialization");
		LocString _cancelText = new LocString("Отменено пользователем", "Cancel");
		LocString _getUpdateInfo = new LocString("Получение информации о обновлении", "Get update information");
		LocString _createFolders = new LocString("Создание папок", "Creating folders");
		LocString _updateSuccess = new LocString("Обновление успешно завершено", "Update success");
		LocString _updateError = new LocString("Во время обновления произошли ошибки", "Update error");
		LocString _checkFiles = new LocString("Проверка файлов для обновления", "Check files for update");
		LocString _selfUpdateStr = new LocString("Доступна новая версия апдейтера", "New version of updater is available");
		// UI 
		LocString _langTitleText = new LocString("ВЫБЕРИ ЯЗЫК", "CHOOSE LANGUAGE");
		LocString _quickCheckText = new LocString("Быстрая проверка", "Quick check");
		LocString _fullCheckText = new LocString("ОБНОВИТЬ", "UPDATE");
		LocString _startButtonText = new LocString("НАЧАТЬ ИГРУ", "START GAME");
		LocString _siteText = new LocString("САЙТ", "WEBSITE");
		LocString _forumText = new LocString("РЕГИСТРАЦИЯ", "REGISTER");
		LocString _donateText = new LocString("ПОЖЕРТВОВАНИЯ", "DONATIONS");
		LocString _discordText = new LocString("Дискорд", "Discord");
		LocString _supportText = new LocString("Поддержка", "Support");
		LocString _trayText = new LocString("Tray", "Tray");
		LocString _exitText = new LocString("Выход", "Exit");

		/// <summary>
		/// These getter-only wrappers exist for XAML binding. The language handlers raise
		/// PropertyChanged with an empty name, so every binding reads them again.
		/// </summary>
		public LocString StartText => _startText;
		public LocString InitText => _initText;
		public LocString CancelText => _cancelText;
		public LocString GetUpdateInfoText => _getUpdateInfo;
		public LocString CreateFoldersText => _createFolders;
		public LocString UpdateSuccessText => _updateSuccess;
		public LocString UpdateErrorText => _updateError;
		public LocString CheckFilesText => _checkFiles;
		public LocString SelfUpdateStrText => _selfUpdateStr;
		public LocString LangTitleText => _langTitleText;
		public LocString QuickCheckText => _quickCheckText;
		public LocString FullCheckText => _fullCheckText;
		public LocString StartButtonText => _startButtonText;
		public LocString SiteText => _siteText;
		public LocString ForumText => _forumText;
		public LocString DonateText => _donateText;
		public LocString DiscordText => _discordText;
		public LocString SupportText => _supportText;
		public LocString TrayText => _trayText;
		public LocString ExitText => _exitText;

		public bool IsLoading
		{
			get { return _isLoading; }
			set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
		}

		
		/// <summary>
		/// Each flag is true while its worker loop runs. They are tested and set together with
		/// queue changes under _queueLock, so a new worker is started only when the flag shows none
		/// is running.
		/// </summary>
		public bool IsDownload { get; set; }
		public bool IsUnpacking { get; set; }
		/// <summary>
		/// AskQuestion holds this true while its message box is open. DownloadFiles polls it once
		/// per second before starting each file.
		/// </summary>
		public bool IsQuestion { get; set; } 

		public string SavePath
		{
			get { return _savePath; }
			set { _savePath = value; OnPropertyChanged(nameof(SavePath)); }
		}

		/// <summary>
		/// В процессе
		/// </summary>
		private bool _isBusy;

		/// <summary>
		/// В процессе
		/// </summary>
		public bool IsBusy
		{

			get { return _isBusy; }
			set
			{
				_isBusy = value;
				OnPropertyChanged(nameof(IsBusy));
			}
		}

		public ICommand ExitCommand { get; set; }
		public ICommand TrayCommand { get; set; }
		public ICommand OpenFromTrayCommand { get; set; }
		public ICommand CancelCommand { get; set; }
		public ICommand QuickCommand { get; set; }
		public ICommand FullCommand { get; set; }
		public ICommand StartCommand { get; set; }

		/// <summary>
		/// Текущий процесс
		/// </summary>
		private LocString _info;

		/// <summary>
		/// Текущий процесс
		/// </summary>
		public LocString Info
		{
			get { return _info; }
			set
			{
				_info = value;
				// Writes the text for the current language to the debug output on every status
				// change.
				Debug.WriteLine(_info?.GetLocStr);
				OnPropertyChanged(nameof(Info));
			}
		}

		private string _downloadSpeed;
		public string DownloadSpeed
		{
			get { return _downloadSpeed; }
			set { _downloadSpeed = value; OnPropertyChanged(nameof(DownloadSpeed)); }
		}
		/// <summary>
		/// Текущий процесс
		/// </summary>
		private LocString _downloadInfo;

		/// <summary>
		/// Текущий процесс
		/// </summary>
		public LocString DownloadInfo
		{
			get { return _downloadInfo; }
			set
			{
				_downloadInfo = value;
				Debug.WriteLine(_downloadInfo?.GetLocStr);
				OnPropertyChanged(nameof(DownloadInfo));
			}
		}

		/// <summary>
		/// Прогресс заполнения прогресс бара по всем файлами
		/// </summary>
		private double _progressFull = 100;

		/// <summary>
		/// Прогресс заполнения прогресс бара по всем файлами
		/// </summary>
		public double ProgressFull
		{
			get { return _progressFull; }
			set { _progressFull = value; OnPropertyChanged(nameof(ProgressFull)); }
		}

		/// <summary>
		/// Прогресс заполнения прогресс бара по конкретному файлу
		/// </summary>
		private double _progressFile = 100;

		/// <summary>
		/// Holds the bytes written so far for the current file, measured against MaxProgressFile.
		/// Both values are set in Download.
		/// </summary>
		public double ProgressFile
		{
			get { return _progressFile; }
			set { _progressFile = value; OnPropertyChanged(nameof(ProgressFile)); }
		}

		private double _maxProgressFile = 100;

		public double MaxProgressFile
		{
			get { return _maxProgressFile; }
			set { _maxProgressFile = value; OnPropertyChanged(nameof(MaxProgressFile)); }
		}

		private double _maxProgressFull = 100;

		/// <summary>
		/// The scale changes with the phase: 100 during setup, the file count in CheckFiles, the
		/// count of files to update in DownloadAndUnpacking, and 100 again at the end.
		/// </summary>
		public double MaxProgressFull
		{
			get { return _maxProgressFull; }
			set { _maxProgressFull = value; OnPropertyChanged(nameof(MaxProgressFull)); }
		}

		private bool _isSearching;

		public bool IsSearching
		{
			// The getter returns the inverse of the stored flag, so a binding reads true while no
			// search is running.
			get { return !_isSearching; }
			set
			{
				if (_isSearching != value)
				{
					_isSearching = value;
					OnPropertyChanged(nameof(IsSearching));
				}
			}
		}


		/// <summary>
		/// allBytes is a running total of bytes read in Download. The timer subtracts the previous
		/// snapshot kept here to get the bytes received per interval.
		/// </summary>
		private ulong bytesReceivedAtLastTick;
		private ulong allBytes;
		/// <summary>
		/// Шаг - служебное 
		/// </summary>
		private int _step;

		/// <summary>
		/// Версия апдейтера
		/// </summary>
		private const int VERSION = 3;

		/// <summary>
		/// Конструктор
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			// Sets the process-wide ServicePointManager options before any HttpWebRequest or
			// WebClient is created.
			ServicePointManager.Expect100Continue = true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			// Loads the embedded taskbar-notification assembly from resources when normal assembly
			// resolution fails.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			Application.Current.Exit += (s, e) => _notifyIcon?.Dispose();
			
			
			// Checking a radio button fires its Checked handler, which sets LangInfo.Lang, so the
			// language is set before Info gets its first text.
			SetLanguage();
			if (!string.IsNullOrEmpty(Settings.Default.SavePath))
			{
				SavePath = Settings.Default.SavePath;
			}
			// Commands are created before DataContext is assigned, so the bindings find them on
			// their first evaluation.
			CreateCommands();
			DataContext = this;
			Info = this._startText;
			// Replaces the default config from the field initializer, and the window title comes
			// from it.
			_updateConfig = GetUpdateConfig();
			Title = _updateConfig.UpdaterTitle;
		}

		/// <summary>
		/// Builds the configuration from constants. UpdaterVersion starts as the local VERSION, and
		/// SelfUpdate later overwrites it with the remote number.
		/// </summary>
		private UpdateConfig GetUpdateConfig()
		{
			
			return new UpdateConfig()
			{
				UpdaterVersion = VERSION,
				SelfUpdatePath = "https://files.gameserver.example/patch/SyreRen.exe",
				PatchPath = "https://files.gameserver.example/patch/",
				UpdaterTitle = "Updater for Syrovik World",
				SiteLink = "https://www.gameserver.example/", 
				RegLink = "https://www.gameserver.example/ru/sign-up", 
				DonationLink = "https://www.gameserver.example/ru/donations/game.861", 
				DiscordLink = "https://discord.gg/INVITE_CODE", 
				SupportLink = "https://discord.gg/INVITE_CODE"
			};
		}

		private void radioButton_RUS_Checked(object sender, RoutedEventArgs e)
		{
			// Setting 0 means Russian and 1 means English. SetLanguage treats any value other than
			// 1 as Russian.
			Settings.Default.Lang = 0;
			LangInfo.Lang = Languages.Rus;
			// An empty property name tells WPF that every property changed, so all the language
			// texts are read again.
			OnPropertyChanged(string.Empty);
		}

		private void radioButton_ENG_Checked(object sender, RoutedEventArgs e)
		{
			Settings.Default.Lang = 1;
			LangInfo.Lang = Languages.Eng;
			OnPropertyChanged(string.Empty);
		}

		private void SetLanguage()
		{
			if (Settings.Default.Lang == 1)
			{
				EngRadio.IsChecked = true;
			}
			else
			{
				RusRadio.IsChecked = true;
			}
		}

		private void CreatDesctopShortCut()
		{
		}
		/// <summary>
		/// Shows the progress as a whole percent, for example 37.6 becomes "38%" through the {0:0}
		/// format. Double-clicking restores the window and disposes the icon, so the next call
		/// creates a new one.
		/// </summary>
		private void ShowStandardBalloon(double proc)
		{
			if (_notifyIcon == null)
			{
				_notifyIcon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Visible = true };
				_notifyIcon.DoubleClick += (s, e) =>
				{
					OpenFromTrayCommand.Execute(null);
					_notifyIcon.Dispose();
					_notifyIcon = null;
				};
			}
			_notifyIcon.ShowBalloonTip(3000, Title, string.Format("{0:0}%", proc), System.Windows.Forms.ToolTipIcon.Info);
		}

		/// <summary>
		/// Начать обновление
		/// </summary>
		/// <param name="type"></param>
		/// <param name="updateUrl"></param>
		private void UpdateStart(UpdateTypes type, string updateUrl, CancellationToken token)
		{
			// Runs on a pool thread. Cancellation sets the cancel text, and any other exception is
			// shown in a message box and sets the error text. Neither is rethrown, so the
			// UpdateEnd continuation receives a finished task.
			try
			{
				Update(type, updateUrl, token);
			}
			catch (OperationCanceledException)
			{
				Info = this._cancelText;
			}
			catch (Exception e)
			{
				MessageBox.Show("Ooops error: " + updateUrl + "\n" + e.Message);
				Info = this._updateError;
			}
		}

		/// <summary>
		/// Runs on the UI thread as the continuation. It fills both bars, clears IsBusy and asks
		/// WPF to query CanExecute again, so Cancel turns off and Quick, Full and Start turn on.
		/// </summary>
		private void UpdateEnd(Task obj)
		{
			ProgressFile = MaxProgressFile;
			ProgressFull = MaxProgressFull;
			IsBusy = false;
			CommandManager.InvalidateRequerySuggested();
			// After this, CancelCommand's null-conditional call does nothing until StartUpdateTask
			// creates a new source.
			_cts = null;
			DownloadInfo = null;
		}

		/// <summary>
		/// Обновить
		/// </summary>
		/// <param name="type"></param>
		/// <param name="updateUrl"></param>
		private void Update(UpdateTypes type, string updateUrl, CancellationToken token)
		{
			this._updateUrl = updateUrl;
			// The setup steps move the bar 0 → 2 → 7 → 10 on the scale left from startup or from
			// the last run. CheckFiles then rescales it.
			ProgressFull = 0;
			Info = this._initText;
			var rootPath = this.SavePath;
			ProgressFull += 2;
			Info = this._getUpdateInfo;
			var updateInfo = DownloadUtills.GetUpdateInfo(this._updateUrl);
			var folder = updateInfo.Folder;
			// Turns the remote folder tree into the list of files for the chosen update type,
			// starting from the root folder's name.
			var allFiles = UpdateUtills.GetAllFileInfos(folder, type, folder.Name);
			token.ThrowIfCancellationRequested();
			ProgressFull += 5;

			Info = this._createFolders;
			// Create Folders
			FolderUtills.CheckOrCreateFolders(folder, rootPath);
			token.ThrowIfCancellationRequested();
			ProgressFull += 3;
			Info = this._checkFiles;
			var fileForUpdate = CheckFiles(allFiles, rootPath, type, token);
			token.ThrowIfCancellationRequested();
			// When every file passes, no worker starts and the status is chosen straight away.
			if (fileForUpdate.Any())
			{
				DownloadAndUnpacking(fileForUpdate, token);
			}

			DownloadInfo = null;
			Info = !_hasError ? this._updateSuccess : this._updateError;
			MaxProgressFull = 100;
			ProgressFull = 100;
		}

		/// <summary>
		/// Проверка файлов
		/// </summary>
		/// <param name="files">Пути что бы все проверить</param>
		/// <param name="rootPath">Папка которую проверяем</param>
		/// <returns>Возвращает список файлов для обновления</returns>
		public FileModel[] CheckFiles(IEnumerable<FileModel> files, string rootPath, UpdateTypes type, CancellationToken token)
		{
			// The maximum is the file count and each checked file adds one, so for example 40
			// files end at 40 of 40. The collection is enumerated twice, once to count it and once
			// to check it.
			MaxProgressFull = files.Count();
			ProgressFull = 0;

			var outList = new List<FileModel>();

			foreach (FileModel file in files)
			{
				token.ThrowIfCancellationRequested();
				DownloadInfo = new LocString("Проверяем " + file.Name, "Check " + file.Name);

				// The false passed here differs from the true that the unpack worker passes after
				// extraction.
				if (!UpdateUtills.CheckFile(rootPath, file, type, false))
				{
					DownloadInfo = new LocString("Требуется обновить " + file.Name, "Need Update " + file.Name);
					outList.Add(file);
				}
				else
				{
					DownloadInfo = new LocString(file.Name + " OK", file.Name + " OK");
				}
				ProgressFull++;
			}
			return outList.ToArray();
		}

		/// <summary>
		/// Called on the update's pool thread. It resets the error flag, rescales progress to the
		/// update count, rebuilds the queues and the completion source, starts the download worker,
		/// and blocks until a worker completes the source or the token is cancelled.
		/// </summary>
		private void DownloadAndUnpacking(FileModel[] filesForUpdate, CancellationToken token)
		{
			_hasError = false;
			MaxProgressFull = filesForUpdate.Length;
			ProgressFull = 0;
			IsLoading = true;
			// A fresh source is created before the worker starts, so TryFinish in this run
			// completes the task this call waits on.
			_tcsDownloadUnpucking = new TaskCompletionSource<int>();
			var task = _tcsDownloadUnpucking.Task;
			_downloadQueue = new Queue<FileModel>(filesForUpdate);
			_unpuckingQueue = new Queue<FileModel>();
			Task.Factory.StartNew(() => { DownloadFiles(token); }, token);
			// Wait(token) throws OperationCanceledException on cancellation, and UpdateStart
			// catches it.
			task.Wait(token);
			// A worker that sees cancellation completes the task with 0, so Wait can return
			// normally. This check makes the run still end as cancelled.
			token.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Takes one file at a time under the lock until the queue is empty. IsDownload is cleared
		/// in the same lock as the empty check, so when UnpackingFiles re-enqueues a file it sees
		/// false and starts a new downloader.
		/// </summary>
		private void DownloadFiles(CancellationToken token)
		{
			// A downloader started again by UnpackingFiles also resets these counters, so the
			// speed display starts over.
			allBytes = 0;
			bytesReceivedAtLastTick = 0;

			//create a timer to track downloading speed
			var aTimer = CreateDownloadTimer();
			aTimer.Start();

			IsDownload = true;

			while (true)
			{
				FileModel childNode;
				lock (_queueLock)
				{
					if (!_downloadQueue.Any())
					{
						IsDownload = false;
						break;
					}
					childNode = _downloadQueue.Dequeue();
				}
				try
				{
					while (IsQuestion)
					{
						Thread.Sleep(1000);
					}
					token.ThrowIfCancellationRequested();
					Info = new LocString("Качаем " + childNode.Name, "Download " + childNode.Name);
					// Both paths end in the file name plus ".zip". The remote one sits under the
					// item's Path and the local one under SavePath plus the item's SavePath.
					var remotePath = Path.Combine(_updateUrl, childNode.Path, childNode.Name + ".zip");
					var savePath = Path.Combine(SavePath, childNode.SavePath, childNode.Name + ".zip");
					Download(savePath, remotePath, childNode, token);
					Info = new LocString("Cкачали " + childNode.Name, "Downloaded " + childNode.Name);
					token.ThrowIfCancellationRequested();

					// To unpacking
					lock (_queueLock)
					{
						_unpuckingQueue.Enqueue(childNode);
						if (!IsUnpacking)
						{
							IsUnpacking = true;
							Task.Factory.StartNew(() => { UnpackingFiles(token); }, token);
						}
					}

				}
				catch (OperationCanceledException)
				{
					// Releases the waiting update thread, stops the speed timer and returns
					// without TryFinish.
					this._tcsDownloadUnpucking.TrySetResult(0);
					IsDownload = false;
					aTimer.Stop();
					DownloadSpeed = "";

					aTimer.Dispose();
					return;
				}
				catch (Exception e)
				{
					// Marks the run as failed, shows the error from this worker thread and deletes
					// any partial archive. The loop then moves on without queueing the file again.
					_hasError = true;
					Info = new LocString("Не удалось скачать " + childNode.Name, "Error download " + childNode.Name);
					MessageBox.Show(Info.GetLocStr + "\n" + Environment.NewLine + "[" + e.Message + "]");
					if (File.Exists(Path.Combine(SavePath, childNode.SavePath, childNode.Name + ".zip")))
					{
						File.Delete(Path.Combine(SavePath, childNode.SavePath, childNode.Name + ".zip"));
					}
				}
			}

			aTimer.Stop();
			DownloadSpeed = "";
			aTimer.Dispose();
			TryFinish();
		}

		/// <summary>
		/// With a 1000 ms interval the delta is bytes per second. For example, 3,145,728 bytes
		/// since the last tick shows "3.00 Мb/s". The Elapsed handler runs on a pool thread.
		/// </summary>
		private Timer CreateDownloadTimer()
		{
			var aTimer = new Timer
			{
				Interval = 1000
			};

			aTimer.Elapsed += (a, b) =>
			{
				ulong totalBytesReceived = allBytes;

				//Work out how many bytes of data have been downloaded since the last event was fired
				ulong bytesDeltaSinceLastTick = totalBytesReceived - bytesReceivedAtLastTick;

				//Show the result in the UI
				DownloadSpeed = string.Format("{0:0.00} Мb/s", bytesDeltaSinceLastTick / 1024.0 / 1024.0);
				//Store the current value of bytes received, so we can work out how quickly data streaming in next time
				bytesReceivedAtLastTick = totalBytesReceived;

			};
			return aTimer;
		}

		/// <summary>
		/// Mirrors DownloadFiles. IsUnpacking is cleared under the lock when the queue is empty,
		/// and TryFinish runs at the end.
		/// </summary>
		private void UnpackingFiles(CancellationToken token)
		{
			IsUnpacking = true;
			while (true)
			{
				FileModel child;
				lock (_queueLock)
				{
					if (!_unpuckingQueue.Any())
					{
						IsUnpacking = false;
						break;
					}
					child = _unpuckingQueue.Dequeue();
				}
				try
				{
					token.ThrowIfCancellationRequested();
					Info = new LocString("Распаковаем " + child.Name, "Unpacking " + child.Name);

					var filePath = Path.Combine(SavePath, child.SavePath, child.Name);
					var fileFolderPath = Path.Combine(SavePath, child.SavePath);

					Unpacking(fileFolderPath, filePath, token);
					Info = new LocString("Проверяем " + child.Name, "Checking " + child.Name);
					// Extraction goes next to the archive, and the file is checked again. On a
					// pass the archive is deleted and ProgressFull advances, so the bar counts
					// only files that are verified.
					if (UpdateUtills.CheckFile(SavePath, child, UpdateTypes.Full, true))
					{
						File.Delete(filePath + ".zip");
						Info = new LocString("Успешно " + child.Name, "Success " + child.Name);
						ProgressFull++;
						token.ThrowIfCancellationRequested();
					}
					else
					{
						// добавить в очередь на скачивание
						lock (_queueLock)
						{
							// A file that fails the check goes back to download with its archive
							// still on disk, so Download sends a range request starting at that
							// archive's length.
							_downloadQueue.Enqueue(child);
							if (!IsDownload)
							{
								IsDownload = true;
								Task.Factory.StartNew(() => { DownloadFiles(token); }, token);
							}
						}
					}
				}
				catch (OperationCanceledException)
				{
					// Releases the waiting thread with 0 and returns without TryFinish.
					this._tcsDownloadUnpucking.TrySetResult(0);
					IsUnpacking = false;
					return;
				}
				catch (Exception)
				{
					// Marks the run as failed and deletes the archive. The file is not queued
					// again.
					_hasError = true;
					Info = new LocString("Не удалось распаковать " + child.Name, "Error unpacking " + child.Name);
					MessageBox.Show(Info.GetLocStr);
					if (File.Exists(Path.Combine(SavePath, child.SavePath, child.Name + ".zip")))
					{
						File.Delete(Path.Combine(SavePath, child.SavePath, child.Name + ".zip"));
					}
				}
			}
			TryFinish();
		}

		/// <summary>
		/// Resumes from the length of any existing file through a Range request, appending when the
		/// offset is above 0 and creating the file otherwise. On any exception the first attempt
		/// deletes the file and calls itself once with retry false, starting from 0. A second
		/// failure goes up to DownloadFiles.
		/// </summary>
		private void Download(string savePath, string remotePath, FileModel file, CancellationToken token, bool retry = true)
		{
			// Retry
			try
			{
				long offset = 0;
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(remotePath);
				request.Credentials = CredentialCache.DefaultCredentials;
				if (File.Exists(savePath))
				{
					offset = new FileInfo(savePath).Length;
				}
				request.AddRange(offset);
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
				{
					using (Stream inputStream = httpWebResponse.GetResponseStream())
					{

						long fileSize = httpWebResponse.ContentLength;
						using (FileStream outputStream = offset == 0 ? new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None) : new FileStream(savePath, FileMode.Append, FileAccess.Write, FileShare.None))
						{
							byte[] buffer = new byte[2048];
							int bytesRead;
							// ContentLength covers the bytes still to come, so adding the offset
							// gives the whole size. For example, 4 MB on disk plus 6 MB remaining
							// sets the maximum to 10 MB, with progress starting at 4 MB.
							this.MaxProgressFile = fileSize + offset;

							while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
							{
								token.ThrowIfCancellationRequested();
								outputStream.Write(buffer, 0, bytesRead);
								this.ProgressFile = outputStream.Length;

								// For example, 1,024,000 of 4,096,000 bytes gives 25, and the cast
								// truncates rather than rounds.
								var proc = (int)(ProgressFile * 100.0 / MaxProgressFile);
								DownloadInfo = new LocString(string.Format("Скачивание {0} {1}%", file.Name, proc), string.Format("Downloading {0} {1}%", file.Name, proc));
								// The speed timer reads this running total from its own thread.
								allBytes += (uint)bytesRead;
							}
							DownloadInfo = null;
						}
					}
				}
			}
			catch (Exception)
			{
				if (retry)
				{
					if (File.Exists(savePath))
					{
						File.Delete(savePath);
					}
					Download(savePath, remotePath, file, token, false);
					return;
				}
				throw;
			}
		}



		/// <summary>
		/// Reads the archive with DotNetZip and extracts each entry into the given folder,
		/// overwriting files already there. The token is checked between entries.
		/// </summary>
		private static void Unpacking(string fileFolderPath, string filePath, CancellationToken token)
		{
			using (var zip = ZipFile.Read(filePath + ".zip"))
			{
				foreach (var entry in zip)
				{
					token.ThrowIfCancellationRequested();
					entry.Extract(fileFolderPath, ExtractExistingFileAction.OverwriteSilently);
				}
			}
		}

		/// <summary>
		/// Both workers call this when they finish. It completes the task only once neither flag is
		/// set, so the first worker to finish while the other runs does not release the wait.
		/// </summary>
		private void TryFinish()
		{
			if (IsDownload || IsUnpacking)
				return;
			this._tcsDownloadUnpucking.TrySetResult(1);

			IsLoading = false;
		}

		/// <summary>
		/// Holds IsQuestion true around the modal box, so the downloader waits before starting its
		/// next file.
		/// </summary>
		public bool AskQuestion(string message)
		{
			IsQuestion = true;
			var resp = MessageBox.Show(message, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question);
			IsQuestion = false;
			return resp == MessageBoxResult.Yes;
		}

		/// <summary>
		/// Reads updaterver.txt under the link and parses it as an int. Any network or parse
		/// failure returns 0, which is never above VERSION, so no self-update starts.
		/// </summary>
		private int GetRemoteVersion(string link)
		{
			try
			{
				using (var wc = new WebClient())
				{
					var remoteVersion = wc.DownloadString(Path.Combine(link, "updaterver.txt"));
					return Convert.ToInt32(remoteVersion);
				}
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Saves to fileName relative to the current directory and returns true only if the file
		/// exists afterward. Any exception returns false.
		/// </summary>
		private bool DownloadFile(string link, string fileName)
		{
			try
			{
				using (var wc = new WebClient())
				{
					wc.DownloadFile(Path.Combine(link, fileName), fileName);
					if (File.Exists(fileName))
					{
						return true;
					}
					return false;
				}
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// Loads the assembly from the embedded resource bytes for any requested name containing
		/// "Hardcodet". Returning null leaves other names to the normal failure.
		/// </summary>
		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			//'args.Name' est le nom complet de l'assembly qui n'est pas encore reconnu par l'application
			if (args.Name.Contains("Hardcodet"))
			{
				//On retourne l'assembly qui n'avait pas été trouvé
				// In my case i embed the Hardcodet.Wpf.TaskbarNotification.dll
				var assemblyData =Updater.Properties.Resources.Hardcodet_Wpf_TaskbarNotification;
				return Assembly.Load(assemblyData);
			}
			return null;
		}

		/// <summary>
		/// Lets the user move the window by pressing the left mouse button on the grid.
		/// </summary>
		private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// The second RelayCommand argument is a can-execute check. Cancel is enabled only while
		/// busy, and Quick, Full and Start only while idle.
		/// </summary>
		private void CreateCommands()
		{
			ExitCommand = new RelayCommand(a =>
			{
				Settings.Default.Save();
				Application.Current.Shutdown();
			});

			TrayCommand = new RelayCommand(a =>
			{
				// Converts progress to a percent for the balloon, for example 12 of 48 files gives
				// 25.
				this.ShowStandardBalloon(ProgressFull * 100.00 / MaxProgressFull);
				this.WindowState = WindowState.Minimized;
			});

			OpenFromTrayCommand = new RelayCommand(a => { this.WindowState = WindowState.Normal; });

			CancelCommand = new RelayCommand(a => { _cts?.Cancel(); }, can => IsBusy);

			QuickCommand = new RelayCommand(a => { StartUpdateTask(UpdateTypes.Quick); }, can => !IsBusy);

			FullCommand = new RelayCommand(a => { StartUpdateTask(UpdateTypes.Full); }, can => !IsBusy);

			StartCommand = new RelayCommand(a => { StartGame(); }, can => !IsBusy);
		}

		/// <summary>
		/// Requires the game executable in the game folder. If its size differs from the fixed byte
		/// count in rightFileSize, it is started through the shell in that folder. Otherwise a .bin
		/// file from the same folder is started with working directory "system". Both paths shut
		/// the updater down after starting.
		/// </summary>
		private void StartGame()
		{
			var path = GetCurrentGamePath();

			// проверка существования файла
			if (!File.Exists(path + @"\l2.exe"))
			{
				MessageBox.Show("Not found l2.exe");
				return;
			}
			// сравнение размера файла
			int rightFileSize = 429568;
			var file = new FileInfo(path + @"\l2.exe");
			if (file.Length != rightFileSize)
			{

				ProcessStartInfo processStartInfo = new ProcessStartInfo();
				processStartInfo.WorkingDirectory = path + "\\";
				processStartInfo.FileName = "l2.exe";
				processStartInfo.UseShellExecute = true;

				try
				{
					Process.Start(processStartInfo);
				}
				catch (Exception ex)
				{
					MessageBox.Show("CAn not run is " + processStartInfo.WorkingDirectory + processStartInfo.FileName + "... " + System.Environment.NewLine + " [" + ex.Message + "]");
					return;
				}
				Application.Current.Shutdown();
			}
			else
			{
				ProcessStartInfo processStartInfo = new ProcessStartInfo
				{
					FileName = path + "\\l2.bin",
					Verb = "runas",
					WorkingDirectory = "system",
					UseShellExecute = false
				};
				Process proc = new Process
				{
					StartInfo = processStartInfo
				};
				proc.Start();
				System.Windows.Application.Current.Shutdown();
			}
		}

		/// <summary>
		/// All three returns give the same folder under SavePath, so the language does not change
		/// the result.
		/// </summary>
		private string GetCurrentGamePath()
		{
			switch (LangInfo.Lang)
			{
				case Languages.Rus:
					return Path.Combine(SavePath, "SyrovikSystem");

				case Languages.Eng:
					return Path.Combine(SavePath, "SyrovikSystem");
			}
			return Path.Combine(SavePath, "SyrovikSystem");
		}

		public string GetPatchPath()
		{
			// Path.Combine with a single argument returns that argument unchanged.
			return Path.Combine(_updateConfig.PatchPath);
		}

		/// <summary>
		/// Начать обновление
		/// </summary>
		/// <param name="type">Тип обновление</param>
		private void StartUpdateTask(UpdateTypes type)
		{
			// Sets IsBusy on the calling thread and cancels any earlier source.
			// FromCurrentSynchronizationContext captures the caller's context, so this must be
			// called on the UI thread for UpdateEnd to run there.
			IsBusy = true;

			_cts?.Cancel();
			_cts = new CancellationTokenSource();
			var token = _cts.Token;
			var patchUrl = GetPatchPath();
			Task.Factory.StartNew(() => { this.UpdateStart(type, patchUrl, token); }, token)
				.ContinueWith(UpdateEnd, TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Deletes any leftover helper in the current directory and compares the remote version
		/// with VERSION. If the remote one is newer, it downloads the helper, starts it with the
		/// self-update path, the executable name and the entry assembly's file name, and shuts
		/// down. Every exception is swallowed.
		/// </summary>
		private void SelfUpdate()
		{
			try
			{
				var upd = "upd.exe";
				if (File.Exists(upd))
				{
					File.Delete(upd);
				}

				_updateConfig.UpdaterVersion = GetRemoteVersion(_updateConfig.PatchPath);
				if (_updateConfig.UpdaterVersion > VERSION)
				{
					MessageBox.Show(this._selfUpdateStr.GetLocStr);

					if (DownloadFile(_updateConfig.PatchPath, upd))
					{
						var exeName = Application.ResourceAssembly.GetName().Name + ".exe";
						// curDir holds the entry assembly's file name, not a directory.
						var curDir = Path.GetFileName(Assembly.GetEntryAssembly().Location);
						Process.Start(upd, _updateConfig.SelfUpdatePath + " " + exeName + " " + curDir);
						Application.Current.Shutdown();
					}
					else
					{
						MessageBox.Show("upd not found, self update canceled");
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The self-update check runs synchronously on the UI thread before the quick update
		/// starts.
		/// </summary>
		private void Window_ContentRendered(object sender, EventArgs e)
		{
			SelfUpdate();
			StartUpdateTask(UpdateTypes.Quick);
		}


		private void Site_Click(object sender, RoutedEventArgs e)
		{
			// Opens the configured link through the shell. The handlers below do the same for
			// their own links.
			System.Diagnostics.Process.Start(_updateConfig.SiteLink);
		}

		private void Forum_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(_updateConfig.RegLink);
		}

		private void Donate_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(_updateConfig.DonationLink);
		}

		private void Discord_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(_updateConfig.DiscordLink);
		}

		private void Supp_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(_updateConfig.SupportLink);
		}

		private void FileButton_Click(object sender, RoutedEventArgs e)
		{
			ChooseFolder();
		}

		/// <summary>
		/// The choice is saved immediately, so the constructor restores it on the next start.
		/// </summary>
		private void ChooseFolder()
		{
			var dialog = new System.Windows.Forms.FolderBrowserDialog();
			dialog.SelectedPath = SavePath;
			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				Settings.Default.SavePath = dialog.SelectedPath;
				SavePath = dialog.SelectedPath;
				Settings.Default.Save();
			}
		}
	}
}
