/*
 * Edits one driver record: name fields, passport and licence numbers, and four document photos
 * (passport face, passport home page, licence face, licence back). Each photo has a path string
 * bound to the view and a pending Bitmap, filled by scanner, file, clipboard or viewer edits. Save
 * uploads each pending Bitmap through PhotoRepository and writes the returned paths and the text
 * fields into the Drivers entity. It then persists the entity through QuaratraRepository and
 * raises UpdateDriversList. A one-second timer refreshes ImageInClip while the window is open.
 * ClientId and User are not set here and must be assigned before Save runs.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;
using Quaratra.Annotations;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using Quaratra.Tools;

namespace Quaratra.View
{
	/// <summary>
	///     Логика взаимодействия для DriverEditor.xaml
	/// </summary>
	public partial class DriverEditor : Window, INotifyPropertyChanged
	{
		private string _surName;
		private string _nameDriver;
		private string _patron;
		private string _passport;
		/// <summary>
		/// The entity written by Save: a new one for the parameterless constructor, or the caller's
		/// instance, which is changed in place.
		/// </summary>
		private Drivers _driver;
		private string _passportFace;
		private string _passportHome;
		private string _licenseFace;
		private string _licenseBack;
		/// <summary>
		/// Pending images waiting for Save to upload; null means the slot keeps its current path
		/// unchanged.
		/// </summary>
		private Bitmap _paspFace;
		private Bitmap _paspHome;
		private Bitmap _licFace;
		private Bitmap _licBack;
		private bool _imageInClip;
		private string _license;

		public DriverEditor()
		{
			InitializeComponent();
			DataContext = this;
			// DateCreate is fixed when the window opens, and the photo viewers later show this
			// date for stored photos.
			_driver = new Drivers()
			{
				DateCreate = DateTime.Now
			};
			// No SynchronizingObject is set, so System.Timers.Timer raises Elapsed on a
			// thread-pool thread and ImageInClip changes off the UI thread; the timer is disposed
			// when the window closes.
			Timer timer = new Timer(){Interval = 1000,AutoReset = true};
			timer.Elapsed += (s, e) =>
			{
				ImageInClip = Functions.CheckClipboard("Bitmap");
			};
			timer.Start();
			Closed += (s, e) => timer.Dispose();
		}
		/// <summary>
		/// Refreshed by the timer every second, and the setter raises PropertyChanged on every tick
		/// even when the value has not changed.
		/// </summary>
		public bool ImageInClip
		{
			get { return _imageInClip; }
			set
			{
				_imageInClip = value;
				OnPropertyChanged("ImageInClip");
			}
		}

		public DriverEditor(Drivers driver)
		{
			// Assigned before InitializeComponent, unlike in the other constructor; the setters
			// below fill only the editor fields, and _driver keeps its stored values until Save
			// copies them back.
			_driver = driver;
			InitializeComponent();
			DataContext = this;
			SurName = driver.SurName;
			NameDriver = driver.Name;
			Patron = driver.Patron;
			Passport = driver.Passport;
			License = driver.License;
			// Stored photo paths become the bound values while the Bitmaps stay null, so the View
			// handlers fetch these photos from the repository on demand.
			PassportFace = driver.Face;
			PassportHome = driver.Home;
			LicenseFace = driver.LicenseFace;
			LicenseBack = driver.LicenseBack;
			Timer timer = new Timer() { Interval = 1000, AutoReset = true };
			timer.Elapsed += (s, e) =>
			{
				ImageInClip = Functions.CheckClipboard("Bitmap");
			};
			timer.Start();
			Closed += (s, e) => timer.Dispose();
		}

		public int ClientId { get; set; }


		public event EventHandler UpdateDriversList;
		/// <summary>
		/// Shared by the four scan buttons, with the button's Name choosing the slot. A name
		/// outside the four cases drops the scanned image but still shows the success message. Any
		/// exception from the scan or the Bitmap construction is caught and reported as a scan
		/// error, and the slot is left unchanged.
		/// </summary>
		private void ScanAll(object sender, RoutedEventArgs e)
		{
			string tag = (sender as Button).Name;

			try
			{
				Bitmap bm = new Bitmap(Functions.GetScan());
			
				switch (tag)
				{
					case "PassportFaceScan":
						_paspFace = bm;
						// A null path becomes a single space so the bound property is non-null; an
						// existing path is kept, and reassigning it still raises PropertyChanged.
						// Save later passes this value through CheckSpace to PhotoRepository.
						PassportFace = PassportFace ?? " ";
						break;
					case "PassportHomeScan":
						_paspHome = bm;
						PassportHome = PassportHome ?? " ";
						break;
					case "LicenseFaceScan":
						_licFace = bm;
						LicenseFace = LicenseFace ?? " ";
						break;
					case "LicenseBackScan":
						_licBack = bm;
						LicenseBack = LicenseBack ?? " ";
						break;
			}

				MessageBox.Show("Загружено");
			}
			catch
			{
				MessageBox.Show("Ошибка сканирования", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Same slot logic as ScanAll for the four load buttons. A cancelled file dialog returns
		/// before the button name is read. A file that cannot be opened as a Bitmap is reported as
		/// a load error.
		/// </summary>
		private void LoadClick(object sender, RoutedEventArgs e)
		{
			OpenFileDialog ofd = new OpenFileDialog();
			if (ofd.ShowDialog() != true)
				return;
			string tag = (sender as Button).Name;

			try
			{
				Bitmap bm = new Bitmap(ofd.FileName);

				switch (tag)
				{
					case "PassportFaceLoad":
						_paspFace = bm;
						PassportFace = PassportFace ?? " ";
						break;
					case "PassportHomeLoad":
						_paspHome = bm;
						PassportHome = PassportHome ?? " ";
						break;
					case "LicenseFaceLoad":
						_licFace = bm;
						LicenseFace = LicenseFace ?? " ";
						break;
					case "LicenseBackLoad":
						_licBack = bm;
						LicenseBack = LicenseBack ?? " ";
						break;
				}

				MessageBox.Show("Загружено");
			}
			catch
			{
				MessageBox.Show("Ошибка загрузки файла", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Handles the passport-face slot, and the other three clipboard handlers repeat it for
		/// their own slots. The clipboard image is stored in the field before the viewer opens.
		/// Only a confirmed viewer replaces it with the edited ContentImage and gives PassportFace
		/// its placeholder.
		/// </summary>
		public void GetImegeFromClipboard(object sender, RoutedEventArgs e)
		{
			_paspFace = Functions.GetImageFromClipboard();
			ImageViewer iv = new ImageViewer(true)
			{
				ContentImage = _paspFace,
				DateCreate = DateTime.Now
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_paspFace = iv.ContentImage;
				PassportFace = PassportFace ?? " ";

			}
		}
		public void GetImegeFromClipboardLicFace(object sender, RoutedEventArgs e)
		{
			_licFace = Functions.GetImageFromClipboard();
			ImageViewer iv = new ImageViewer(true)
			{
				ContentImage = _licFace,
				DateCreate = DateTime.Now
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_licFace = iv.ContentImage;
				LicenseFace = LicenseFace ?? " ";
			}
		}
		public void GetImegeFromClipboard2(object sender, RoutedEventArgs e)
		{
			_paspHome = Functions.GetImageFromClipboard();
			ImageViewer iv = new ImageViewer(true)
			{
				ContentImage = _paspHome,
				DateCreate = DateTime.Now
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_paspHome = iv.ContentImage;
				PassportHome = PassportHome ?? " ";

			}
		}

		public void GetImegeFromClipboardLicBack(object sender, RoutedEventArgs e)
		{
			_licBack = Functions.GetImageFromClipboard();
			ImageViewer iv = new ImageViewer(true)
			{
				ContentImage = _licBack,
				DateCreate = DateTime.Now
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_licBack = iv.ContentImage;
				LicenseBack = LicenseBack ?? " ";
			}
		}

		public string SurName
		{
			get { return _surName; }
			set
			{
				_surName = value;
				OnPropertyChanged("SurName");
			}
		}

		public string NameDriver
		{
			get { return _nameDriver; }
			set
			{
				_nameDriver = value;
				OnPropertyChanged("NameDriver");
			}
		}
		public string Patron
		{
			get { return _patron; }
			set
			{
				_patron = value;
				OnPropertyChanged("Patron");
			}
		}

		public string Passport
		{
			get { return _passport; }
			set
			{
				_passport = value;
				OnPropertyChanged("Passport");
			}
		}
		public string License
		{
			get { return _license; }
			set
			{
				_license = value;
				OnPropertyChanged("License");
			}
		}

		/// <summary>
		/// PassportFace and PassportHome have private setters, so only this window changes them;
		/// the LicenseFace and LicenseBack setters are public.
		/// </summary>
		public string PassportFace
		{
			get { return _passportFace; }
			private set
			{
				_passportFace = value;
				OnPropertyChanged("PassportFace");
			}
		}

		public string PassportHome
		{
			get { return _passportHome; }
			private set
			{
				_passportHome = value;
				OnPropertyChanged("PassportHome");
			}
		}

		public string LicenseFace
		{
			get { return _licenseFace; }
			set
			{
				_licenseFace = value;
				OnPropertyChanged("LicenseFace");
			}
		}
		public string LicenseBack
		{
			get { return _licenseBack; }
			set
			{
				_licenseBack = value;
				OnPropertyChanged("LicenseBack");
			}
		}

		public int User { get; set; }


		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Runs the four uploads one after another. Each non-null Bitmap is saved with its current
		/// path (passed through CheckSpace, or "" when that returns null). The returned path goes
		/// into the backing field, so no PropertyChanged is raised for it. If any await throws, the
		/// exception leaves this async void handler and the entity is not saved.
		/// </summary>
		private async void Save(object sender, RoutedEventArgs e)
		{
			string path;
			if (_paspFace != null)
			{
				PhotoRepository rep = new PhotoRepository();
				path = await rep.Save(_paspFace, _passportFace.CheckSpace() ?? "");
				_passportFace = path;
			}

			if (_paspHome != null)
			{
				PhotoRepository rep2 = new PhotoRepository();
				path = await rep2.Save(_paspHome, _passportHome.CheckSpace() ?? "");
				_passportHome = path;
			}

			if (_licFace != null)
			{
				PhotoRepository rep3 = new PhotoRepository();
				path = await rep3.Save(_licFace, _licenseFace.CheckSpace() ?? "");
				_licenseFace = path;
			}

			if (_licBack != null)
			{
				PhotoRepository rep4 = new PhotoRepository();
				path = await rep4.Save(_licBack, _licenseBack.CheckSpace() ?? "");
				_licenseBack = path;
			}

			// Copies every editor value into the entity. The photo paths come from the backing
			// fields the uploads just updated; slots with no pending Bitmap keep whatever path the
			// field already held.
			_driver.Name = NameDriver;
			_driver.SurName = SurName;
			_driver.Patron = Patron;
			_driver.Passport = Passport;
			_driver.Face = _passportFace;
			_driver.Home = _passportHome;
			_driver.License = License;
			_driver.LicenseFace = _licenseFace;
			_driver.LicenseBack = _licenseBack;
			_driver.User = User;
			_driver.ClientId = ClientId;
			QuaratraRepository rep5 = new QuaratraRepository();
			await rep5.Save(_driver);
			// Listeners are notified only after the entity save completes; setting DialogResult
			// requires the window to have been opened with ShowDialog.
			UpdateDriversList?.Invoke(this,EventArgs.Empty);
			DialogResult = true;
			Close();
		}

		/// <summary>
		/// With no pending Bitmap, the photo is fetched from _driver.Face, the path last saved into
		/// the entity rather than the edited field, and shown when EndLoading fires. A pending
		/// Bitmap is shown directly instead.
		/// </summary>
		private async void ViewFace(object sender, RoutedEventArgs e)
		{
			
			if (_paspFace == null)
			{
				PhotoRepository rep = new PhotoRepository();
				rep.EndLoading += ShowPassportFace;
				await rep.LoadPhoto(_driver.Face);
			}
		else
				ShowPassportFace(null, _paspFace);
		}

		private async void ViewFaceLic(object sender, RoutedEventArgs e)
		{

			if (_licFace == null)
			{
				PhotoRepository rep = new PhotoRepository();
				rep.EndLoading += ShowLicenseFace;
				await rep.LoadPhoto(_driver.LicenseFace);
			}
			else
				ShowLicenseFace(null, _licFace);
		}

		/// <summary>
		/// The loaded object is cast to Bitmap, so any other type throws here. Confirming the
		/// viewer makes its image the pending Bitmap, and Save uploads it again even when it came
		/// from the repository.
		/// </summary>
		private void ShowPassportFace(object sender, object o)
		{
			Bitmap bitmap = (Bitmap) o;
			ImageViewer iv = new ImageViewer(false)
			{
				ContentImage = bitmap,
				DateCreate = _driver.DateCreate
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_paspFace = iv.ContentImage;
			}
		}
		private void ShowLicenseFace(object sender, object o)
		{
			Bitmap bitmap = (Bitmap) o;
			ImageViewer iv = new ImageViewer(false)
			{
				ContentImage = bitmap,
				DateCreate = _driver.DateCreate
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_licFace = iv.ContentImage;
			}
		}
		private void ShowLicenseBack(object sender, object o)
		{
			Bitmap bitmap = (Bitmap) o;
			ImageViewer iv = new ImageViewer(false)
			{
				ContentImage = bitmap,
				DateCreate = _driver.DateCreate
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_licBack = iv.ContentImage;
			}
		}
		private void ShowPassportHome(object sender, object o)
		{
			Bitmap bitmap = (Bitmap) o;
			ImageViewer iv = new ImageViewer(false)
			{
				ContentImage = bitmap,
				DateCreate = _driver.DateCreate
			};
			iv.ShowDialog();
			if (iv.DialogResult == true)
			{
				_paspHome = iv.ContentImage;
			}
		}

		private async void ViewHome(object sender, RoutedEventArgs e)
		{

			if (_paspHome == null)
			{
				PhotoRepository rep = new PhotoRepository();
				rep.EndLoading += ShowPassportHome;
				await rep.LoadPhoto(_driver.Home);
			}
			else
				ShowPassportHome(null, _paspHome);
		}
		/// <summary>
		/// Licence-back counterpart of ViewFace; a pending scanned, loaded or pasted image takes
		/// precedence over the stored one.
		/// </summary>
		private async void ViewBackLic(object sender, RoutedEventArgs e)
		{

			if (_licBack == null)
			{
				PhotoRepository rep = new PhotoRepository();
				rep.EndLoading += ShowLicenseBack;
				await rep.LoadPhoto(_driver.LicenseBack);
			}
			else
				ShowLicenseBack(null, _licBack);
		}
	}
}
