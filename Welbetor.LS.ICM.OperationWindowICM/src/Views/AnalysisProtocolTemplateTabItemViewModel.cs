/*
 * Builds the list of analysis protocol templates shown in a tab, and one view model per template
 * file with its preview image and lazily built setting view models. LoadFiles walks each
 * configured folder and loads every *.xml file as a MeasurementProtocol, keeping only those with
 * an AnalysisProtocol whose DoAnalyze is true. Items are added to TemplateList on the UI
 * dispatcher, and each item then reads its .png preview on a thread-pool thread. Property changes
 * raised from background threads are posted to the UI dispatcher. Dispose sets a flag that stops
 * the load loop, then disposes every item and clears TemplateList.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using RelayCommand = GalaSoft.MvvmLight.Command.RelayCommand;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
	/// <summary>
	/// Holds the template collection, the single current item (SelectedProtocol) and the
	/// multi-selection snapshot (SelectedProtocolList).
	/// </summary>
	public class AnalysisProtocolTemplateTabItemViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
	{
		#region Private variable

		/// <summary>
		/// Dispose sleeps in 50 ms steps for as long as this is true.
		/// </summary>
		private bool isBusy = false;
		/// <summary>
		/// Set by Dispose; LoadFiles checks it after queuing each item, so at most one more item is
		/// queued after disposal starts.
		/// </summary>
		private bool isDisposed = false;
		private ViewModeType viewMode = ViewModeType.Image;
		/// <summary>
		/// Each pair is a folder path and a flag that is copied into IsLocked on every item loaded
		/// from that folder.
		/// </summary>
		private List<Tuple<string, bool>> directoryList = new List<Tuple<string, bool>>();

		private string header = "";
		private ObservableCollection<AnalysisProtocolTemplateItemViewModel> templateList = new ObservableCollection<AnalysisProtocolTemplateItemViewModel>();
		private AnalysisProtocolTemplateItemViewModel selectedProtocol = null;
		private List<AnalysisProtocolTemplateItemViewModel> selectedProtocolList = new List<AnalysisProtocolTemplateItemViewModel>();

		#endregion

		public enum ViewModeType
		{
			Image, List
		}

		/// <summary>
		/// Only sets the file order for the next LoadFiles call; changing it does not reload or
		/// re-sort TemplateList.
		/// </summary>
		public ViewModeType ViewMode
		{
			get { return viewMode; }
			set
			{
				viewMode = value;
				RaisePropertyChanged("ViewMode");
			}
		}
		public List<Tuple<string, bool>> DirectoryList
		{
			get { return directoryList; }
			set
			{
				directoryList = value;
				RaisePropertyChanged("DirectoryList");
			}
		}
		public string Header
		{
			get { return header; }
			set
			{
				header = value;
				RaisePropertyChanged("Header");
			}
		}
		public ObservableCollection<AnalysisProtocolTemplateItemViewModel> TemplateList
		{
			get { return templateList; }
			set
			{
				templateList = value;
				RaisePropertyChanged("TemplateList");
			}
		}

		/// <summary>
		/// Moves the IsCurrent flag from the old item to the new one, so at most one item is marked
		/// current, then notifies and fires SelectedItem.
		/// </summary>
		public AnalysisProtocolTemplateItemViewModel SelectedProtocol
		{
			get { return selectedProtocol; }
			set
			{
				if (selectedProtocol != null)
					selectedProtocol.IsCurrent = false;

				selectedProtocol = value;
				if (selectedProtocol != null)
					selectedProtocol.IsCurrent = true;

				RaisePropertyChanged("SelectedProtocol");
				this.RaisePropertyChanged("IsSelectedItem");
				SelectedItem.Invoke();
			}
		}
	    /// <summary>
	    /// Starts with an empty handler, so the setter can call Invoke without a null check.
	    /// </summary>
	    public event Action SelectedItem = () => { }; 

        /// <summary>
        /// A snapshot that is rebuilt only by UpdateSelectedItemList, not kept in step with each
        /// item's IsSelected.
        /// </summary>
        public List<AnalysisProtocolTemplateItemViewModel> SelectedProtocolList => selectedProtocolList;

        public bool IsSelectedItem => this.selectedProtocol != null; 

		/// <summary>
		/// Folders are loaded in DirectoryList order, and items appear in TemplateList in the order
		/// their dispatcher posts run.
		/// </summary>
		public void LoadFiles()
		{
			foreach (var directory in DirectoryList)
			{
				LoadFiles(directory.Item1, directory.Item2);
			}
		}

		/// <summary>
		/// A missing folder is skipped silently; files that fail to load, have no AnalysisProtocol,
		/// or have DoAnalyze false are left out.
		/// </summary>
		private void LoadFiles(string folder, bool isLockFolder)
		{
			if (!Directory.Exists(folder))
				return;

			var dirInfo = new DirectoryInfo(folder);

			var files = GetFiles(dirInfo);

			foreach (var file in files)
			{
				var protocol = LoadProtocol(file.FullName);
				if (protocol == null)
					continue;

				if (protocol.AnalysisProtocol == null)
					continue;

				if (!protocol.AnalysisProtocol.DoAnalyze)
					continue;

				var item = new AnalysisProtocolTemplateItemViewModel()
				{
					ProtocolFilePath = file.FullName,
					Protocol = protocol,
					IsLocked = isLockFolder,
				};
				// Runs on the UI thread because TemplateList is bound to the view; ReadImage then
				// moves the image read off that thread.
				Action action = () =>
				{
                    templateList.Add(item);
					item.ReadImage();
				};
				Application.Current.Dispatcher.BeginInvoke(action);
				if (isDisposed)
					return;
			}
		}

		/// <summary>
		/// Returns null for a null path or for any exception from Load, logging the path and
		/// exception, so a single bad file does not stop the folder scan.
		/// </summary>
		private MeasurementProtocol LoadProtocol(string protocolPath)
		{
			if (protocolPath == null)
				return null;

			try
			{
				return MeasurementProtocol.Load(protocolPath, Model.Models.ProtocolUpdater.Execution);
			}
			catch (Exception ex)
			{
				Provider.Current.WriteLog(new TraceLog()
				{
					ClassName = this.GetType().Name,
					MethodName = "LoadProtocol",
					Information = "Load error. " + protocolPath + "; " + ex.ToString(),
				});
			}
			return null;
		}

		/// <summary>
		/// Only the top level of the folder is searched; List mode puts the newest write time
		/// first, and Image mode sorts by file name ascending.
		/// </summary>
		private IEnumerable<FileInfo> GetFiles(DirectoryInfo dirInfo)
		{
			if (viewMode == ViewModeType.List)
			{
				return dirInfo.GetFiles("*.xml").OrderByDescending(file => file.LastWriteTime);
			}
			else
			{
				return dirInfo.GetFiles("*.xml").OrderBy(file => file.Name);
			}
		}

		/// <summary>
		/// Must be called after the IsSelected flags change; clears the list first, so when
		/// TemplateList is null the result is empty.
		/// </summary>
		public void UpdateSelectedItemList()
		{
			selectedProtocolList.Clear();

			if (this.templateList == null)
			    return;

			foreach (AnalysisProtocolTemplateItemViewModel item in this.templateList)
			{
				if (item.IsSelected)
					selectedProtocolList.Add(item);
			}
			
            this.RaisePropertyChanged("SelectedProtocolList");
		}

		/// <summary>
		/// Setting isDisposed first makes a running LoadFiles stop; each item releases its bitmap
		/// and stream, and TemplateList is then null.
		/// </summary>
		public void Dispose()
		{
			isDisposed = true;
			if (isBusy)
			{
				while (isBusy)
				{
					System.Threading.Thread.Sleep(50);
				}
			}
			foreach (var item in TemplateList)
			{
				item.Dispose();
			}
			TemplateList = null;
		}
	}

	/// <summary>
	/// One template file: its path, the derived .png preview path, the loaded protocol, the image
	/// state, and view models built on demand from the protocol.
	/// </summary>
	public class AnalysisProtocolTemplateItemViewModel : GalaSoft.MvvmLight.ViewModelBase, IDisposable
	{
		#region Private variable

		private bool isCurrent = false;
		private bool isSelected = false;
		private string protocolFilePath = null;
		private string imageFilePath = null;
		private bool isLocked = false;
		private bool imageLoaded = false;
		private BitmapImage bitmap;
		private MeasurementProtocol protocol;
		private ObjectDetectListViewModel objectDetectListViewModel;
		private ObjectLinkSettingViewModel objectLinkSettingViewModel;

		#endregion

		/// <summary>
		/// Receives the stream behind Bitmap from ReadImage and stays open until Dispose closes it.
		/// </summary>
		public MemoryStream sourceStream;

		public bool IsCurrent
		{
			get { return isCurrent; }
			set
			{
				isCurrent = value;
				OnRaisePropertyChanged("IsCurrent");
			}
		}
		public bool IsSelected
		{
			get { return isSelected; }
			set
			{
				isSelected = value;
				OnRaisePropertyChanged("IsSelected");
			}
		}
		/// <summary>
		/// Notifies the path-derived properties and recomputes ImageFilePath, so setting this is
		/// the only way the image path changes.
		/// </summary>
		public string ProtocolFilePath
		{
			get { return protocolFilePath; }
			set
			{
				protocolFilePath = value;
				OnRaisePropertyChanged("ProtocolFilePath");
				OnRaisePropertyChanged("FileName");
				OnRaisePropertyChanged("FileNameWithoutExtension");
				OnRaisePropertyChanged("Directory");
				SetImagePath(protocolFilePath);
			}
		}
		public string Directory
		{
			get { return System.IO.Path.GetDirectoryName(protocolFilePath); }
		}
		public string FileName
		{
			get { return System.IO.Path.GetFileName(protocolFilePath); }
		}
		public string FileNameWithoutExtension
		{
			get { return System.IO.Path.GetFileNameWithoutExtension(protocolFilePath); }
		}
		public string ImageFilePath
		{
			get { return imageFilePath; }
			private set
			{
				imageFilePath = value;
				OnRaisePropertyChanged("ImageFilePath");
				OnRaisePropertyChanged("ExistsImageFile");
			}
		}
		public bool IsLocked
		{
			get { return isLocked; }
			set
			{
				isLocked = value;
				OnRaisePropertyChanged("IsLocked");
			}
		}
		public bool ExistsImageFile
		{
			get { return File.Exists(imageFilePath); }
		}
		public bool ImageLoaded
		{
			get { return imageLoaded; }
			set
			{
				imageLoaded = value;
				OnRaisePropertyChanged("ImageLoaded");
			}
		}
		public BitmapImage Bitmap
		{
			get { return bitmap; }
			set
			{
				bitmap = value;
				OnRaisePropertyChanged("Bitmap");
			}
		}
		/// <summary>
		/// Clears both setting view models so that their getters rebuild them from the new protocol
		/// on next access.
		/// </summary>
		public MeasurementProtocol Protocol
		{
			get { return protocol; }
			set
			{
				protocol = value;
				OnRaisePropertyChanged("ProtocolWriteDate");
				OnRaisePropertyChanged("Protocol");
				OnRaisePropertyChanged("Description");
				OnRaisePropertyChanged("Caption");
				OnRaisePropertyChanged("LinkName");
				OnRaisePropertyChanged("DetectionNameList");
				ObjectDetectListViewModel = null;
				ObjectLinkSettingViewModel = null;
			}
		}
		/// <summary>
		/// Lazy: the first get with a protocol calls CreateProtocolViewModel, which fills this
		/// field and possibly the link one.
		/// </summary>
		public ObjectDetectListViewModel ObjectDetectListViewModel
		{
			get
			{
				if (objectDetectListViewModel == null && protocol != null)
					CreateProtocolViewModel();
				return objectDetectListViewModel;
			}
			set
			{
				objectDetectListViewModel = value;
				RaisePropertyChanged("ObjectDetectListViewModel");
			}
		}
		/// <summary>
		/// For a protocol with no ObjectLinkSetting this stays null, so each get repeats
		/// CreateProtocolViewModel and still returns null.
		/// </summary>
		public ObjectLinkSettingViewModel ObjectLinkSettingViewModel
		{
			get
			{
				if (objectLinkSettingViewModel == null && protocol != null)
					CreateProtocolViewModel();
				return objectLinkSettingViewModel;
			}
			set
			{
				objectLinkSettingViewModel = value;
				RaisePropertyChanged("ObjectLinkSettingViewModel");
			}
		}
		public DateTimeOffset? ProtocolWriteDate
		{
			get { return protocol?.ProtocolInformation.LastUpdateTime; }
		}
		public string ProtocolName
		{
			get { return protocol?.ProtocolInformation.Name; }
		}
		public string Description
		{
			get { return protocol?.ProtocolInformation.Description; }
		}
		public string LinkName
		{
			// Returns "---" when either protocol or its ObjectLinkSetting is null, since the
			// null-conditional makes the whole test null.
			get { return protocol?.AnalysisProtocol.ObjectLinkSetting != null ? protocol.AnalysisProtocol.ObjectLinkSetting.Caption : "---"; }
		}

		/// <summary>
		/// Joins the captions with ", " and cuts the last two characters; captions A and B give "A,
		/// B, " which becomes "A, B". An empty list gives null.
		/// </summary>
		public string DetectionNameList
		{
			get
			{
				if (protocol == null)
					return null;
				var result = new System.Text.StringBuilder();

				foreach (var setting in protocol.AnalysisProtocol.ObjectDetectSettingList)
				{
					result.Append(setting.Caption + ", ");
				}
				return result.Length > 0 ? result.ToString(0, result.Length - 2) : null;
			}
		}

		/// <summary>
		/// Called from the ProtocolFilePath setter after the field is assigned, so the parameter
		/// and the field hold the same path; "T\abc.xml" gives "T\abc.png".
		/// </summary>
		private void SetImagePath(string protocolPath)
		{
			if (protocolPath == null)
			{
				ImageFilePath = null;
				return;
			}

			string directory = System.IO.Path.GetDirectoryName(protocolFilePath);
			string fileName = System.IO.Path.GetFileNameWithoutExtension(protocolFilePath);
			string extension = ".png";
			ImageFilePath = System.IO.Path.Combine(directory, fileName + extension);
		}

		/// <summary>
		/// The setters for Bitmap and ImageLoaded run on a background pool thread, so
		/// OnRaisePropertyChanged posts their notifications to the UI dispatcher.
		/// </summary>
		public void ReadImage()
		{
			System.Threading.ThreadPool.QueueUserWorkItem(obj =>
			{
				var image = ReadImage(ImageFilePath, out sourceStream);
				Bitmap = image;
				ImageLoaded = image != null;

				// FromThread returns null unless a Dispatcher was created for this pool thread; if
				// one exists, it is shut down here.
				var dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread); 
				if (dispatcher != null)
				{
					if (!dispatcher.HasShutdownStarted)
						dispatcher.InvokeShutdown();
				}
			});
		}

		/// <summary>
		/// Returns null, with stream left null, when the file is missing; on a decode error it logs
		/// and returns null, and the stream it opened stays in the out value.
		/// </summary>
		private BitmapImage ReadImage(string path, out MemoryStream stream)
		{
			stream = default(MemoryStream);

			if (!File.Exists(path))
				return null;

			try
			{
				byte[] buffer = File.ReadAllBytes(path);
				stream = new MemoryStream(buffer);

				BitmapImage bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.StreamSource = stream;
				bitmap.EndInit();
				// Freezing lets the bitmap created on the pool thread be used by the UI thread.
				bitmap.Freeze();
				return bitmap;
			}
			catch
			{
				Provider.Current.WriteLog(new TraceLog()
				{
					ClassName = this.GetType().Name,
					MethodName = "ReadBinary",
					Information = "Load error. " + path,
				});
				return null;
			}
		}

		/// <summary>
		/// Builds a provider around the current protocol; the detect list is always created, while
		/// the link view model is created only when the provider's source has an ObjectLinkSetting.
		/// </summary>
		private void CreateProtocolViewModel()
		{
			var analysisProtocolProvider = new Model.Models.AnalysisProtocolProvider();
			analysisProtocolProvider.SetProtocol(protocol);

			var objectDetectListViewModel = new ObjectDetectListViewModel();
			objectDetectListViewModel.Initialize(analysisProtocolProvider, protocol.ImagingProtocol);
			ObjectDetectListViewModel = objectDetectListViewModel;

			if (analysisProtocolProvider.Source != null && analysisProtocolProvider.Source.AnalysisProtocol.ObjectLinkSetting != null)
			{
				var linkSettingViewModel = new ObjectLinkSettingViewModel();
				linkSettingViewModel.InitializeSetting(analysisProtocolProvider);
				ObjectLinkSettingViewModel = linkSettingViewModel;
			}
		}
		/// <summary>
		/// Background threads post the notification asynchronously to the application dispatcher,
		/// while the UI thread or a thread with no Application raises it directly.
		/// </summary>
		public void OnRaisePropertyChanged(string name)
		{
			if(Application.Current != null && System.Threading.Thread.CurrentThread.IsBackground)
			{
				Action action = () =>
				{
					this.RaisePropertyChanged(name);
				};
				Application.Current.Dispatcher.BeginInvoke(action);
			}
			else
			{
				this.RaisePropertyChanged(name);
			}
		}
		/// <summary>
		/// Clears the bitmap before closing sourceStream, which was set by ReadImage; it is safe to
		/// call again because both are then null.
		/// </summary>
		public void Dispose()
		{
			if (bitmap != null)
			{
				ImageLoaded = false;
				Bitmap = null;
			}

			if (sourceStream != null)
			{
				sourceStream.Close();
				sourceStream.Dispose();
				sourceStream = null;
			}
		}
	}
}
