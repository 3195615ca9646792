/*
 * Compares the AppVersion setting with a version number kept in a remote repository and, if the
 * user agrees, downloads the update archive. CheckNewVersion starts the process, and outcomes are
 * reported through EndLoad codes. Code 0 means no update or a failed check, 3 means the user
 * declined, 1 means close now and 2 means install after closing. A failed archive download raises
 * no EndLoad.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using System.Windows;

namespace Quaratra.Model
{
	public class Updater
	{
		private readonly int _currentVersion;
		private readonly string _server;

		public Updater()
		{
			// int.Parse throws when AppVersion is missing or not a whole number, so a bad config
			// makes construction fail.
			_currentVersion = int.Parse(ConfigurationManager.AppSettings["AppVersion"]);
			_server = ConfigurationManager.AppSettings["UpdateServer"];
		}

		public event EventHandler<int> EndLoad;

		/// <summary>
		/// async void, so callers cannot await it or catch its exceptions; the first dialog runs on
		/// the context captured before the await.
		/// </summary>
		public async void CheckNewVersion()
		{
			int numberFromServer;
			try
			{
				numberFromServer = await GetCurrentNumberFromServer();
			}
			catch (Exception)
			{
				EndLoad?.Invoke(this, 0);
				return;
			}
			if (numberFromServer > _currentVersion)
			{
				var res = MessageBox.Show("На сервере имеется обновление для этой программы. Загрузить и установить его?",
					"Найдено обновление", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);

				if (res == MessageBoxResult.Yes) LoadNewVersion();
				else EndLoad?.Invoke(this, 3);
			}
			else EndLoad?.Invoke(this, 0);
		}

		private void LoadNewVersion()
		{
			Task.Run(() =>
			{
				try
				{
					const string fileName = "master.zip";
					const string endDir = "archive/";

					// This setting is process-wide and affects every later request made through
					// ServicePointManager.
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

					var client = new WebClient();

					// UpdateServer must end with a slash, because paths are appended directly. The
					// archive is saved as master.zip in the current working directory, overwriting
					// any earlier copy.
					var downloadString = _server + endDir + fileName;
					client.DownloadFile(downloadString, fileName);

					var res = MessageBox.Show(
						"Сейчас программа будет закрыта, чтобы продолжить процесс обновления. Потом она будет перезапущена автоматически.\n" +
						"Либо вы можете продолжить работу, тогда обновление устанoвится после закрытия программы. Продолжить автоматически?",
						"Прeдупреждение",
						MessageBoxButton.YesNo,
						MessageBoxImage.Warning);

					if (res == MessageBoxResult.Yes) EndLoad?.Invoke(this, 1);
					else EndLoad?.Invoke(this, 2);
				}
				catch (Exception exception)
				{
					MessageBox.Show("Возникла ошибка при попытке загрузить обновление: " + exception.Message, @"Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			});
		}

		private Task<int> GetCurrentNumberFromServer()
		{
			return Task.Run(() =>
			{
				const string file = "version";
				const string endDir = "master/";

				var client = new WebClient();

				// Every "github" in the server address is replaced with "raw.githubusercontent" to
				// reach the raw file host.
				var download = _server.Replace("github", "raw.githubusercontent") + endDir + file;
				client.DownloadFile(download, file);

				// Only the first line counts. A non-numeric line returns 0, which is never newer,
				// and an empty file throws, which CheckNewVersion reports as code 0.
				var str = File.ReadAllLines(file)[0];

				if (!int.TryParse(str, out var num)) return 0;
				return num;
			});
		}
	}
}
