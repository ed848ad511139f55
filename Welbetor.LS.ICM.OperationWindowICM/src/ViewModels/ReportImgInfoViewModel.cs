/*
 * Wraps one report image entry for binding. The Source setter stores the model object and
 * re-announces every derived property, and the getters read through to it, returning null when no
 * source is set. An entry whose source is a ReportImgInfoWithSource is convertible: it holds a
 * SourcePath to convert from and a Path to write to, and it counts as converted only once that
 * object reports HasConvertedData. The two commands run the image or movie conversion only while
 * the measurement view model is idle. After a conversion they refresh the derived properties and
 * notify a CellSampleData parent, and they log any failure instead of throwing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// report img info
    /// </summary>
    public class ReportImgInfoViewModel : ViewModelBase
    {
        #region Parameter
        /// <summary>
        /// report img info source
        /// </summary>
        private Model.Models.ReportImgInfo source; 
        #endregion

        #region Let source
        /// <summary>
        /// get or set report img info source.
        /// </summary>
        public Model.Models.ReportImgInfo Source
        {
            get { return source; }
            set
            {
                // Every getter below reads through this field, so replacing it must be followed by
                // RaisePropertyChange, or bound views keep showing the old entry's values.
                source = value;
                this.RaisePropertyChanged("Source");
                RaisePropertyChange();
            }
        } 
        #endregion

        #region Nested properties
        /// <summary>
        /// Each nested getter returns null while no source is set, so bindings can be evaluated
        /// before Source is assigned.
        /// </summary>
        public ProcessingData Parent 
        {
            get
            {
                if (source == null)
                    return null;

                return source.Parent;
            }
        }
        public string Name 
        {
            get
            {
                if (source == null)
                    return null;

                return source.Name;
            }
        }
        public string DataType 
        {
            get
            {
                if (source == null)
                    return null;

                return source.DataType;
            }
        }
        public string Path 
        {
            get
            {
                if (source == null)
                    return null;

                return source.Path;
            }
        }
        /// <summary>
        /// Same file path as Path, but exposed only once data exists. A convertible entry still
        /// waiting for conversion yields null here, while a non-convertible one always yields its
        /// Path.
        /// </summary>
        public string DataPath 
        {
            get
            {
                if (source == null)
                    return null;

                if (!HasConvertedData)
                    return null;

                return source.Path;
            }
        } 
        #endregion

        #region Implemented properties
        /// <summary>
        /// yes if source is convertible 
        /// </summary>
        public bool IsConvertType 
        {
            get
            {
                // False for a null source, since the is test fails on null; a plain ReportImgInfo
                // is never convertible.
                return source is Model.Models.ReportImgInfoWithSource;
            }
        }
        /// <summary>
        /// if this object is convertible this is source's path. if not this is null.
        /// </summary>
        public string SourcePath
        {
            get
            {
                // The cast below is reached only after IsConvertType has confirmed the type, so it
                // cannot yield null here.
                if (!IsConvertType)
                    return null;

                return (source as Model.Models.ReportImgInfoWithSource).SourcePath;
            }
        }
        /// <summary>
        /// yes if this object is not convertible or has converted data.
        /// </summary>
        public bool HasConvertedData
        {
            get
            {
                // Non-convertible entries, including a null source, count as already converted,
                // which makes both convert commands do nothing for them.
                if (!IsConvertType)
                    return true;

                return (source as Model.Models.ReportImgInfoWithSource).HasConvertedData;
            }
        }
        #endregion

        #region Command

        #region ConvertImageCommand
        /// <summary>
        /// get convert image command
        /// </summary>
        private RelayCommand convertImageCommand; 
        /// <summary>
        /// get convert image command
        /// </summary>
        public RelayCommand ConvertImageCommand
        {
            get
            {
                // Created on first access and then reused. It can execute only while
                // MainViewModel.Current.MeasurementViewModel.IsIdle is true, so no conversion
                // starts during a measurement.
                if (convertImageCommand == null)
                    convertImageCommand = new RelayCommand(ConvertImage, () => MainViewModel.Current.MeasurementViewModel.IsIdle);

                return convertImageCommand;
            }
        }
        #endregion

        #region ConvertMovieCommand
        /// <summary>
        /// get convert movie command
        /// </summary>
        private RelayCommand convertMovieCommand; 
        /// <summary>
        /// get convert movie command
        /// </summary>
        public RelayCommand ConvertMovieCommand
        {
            get
            {
                // Same lazy creation and idle guard as ConvertImageCommand.
                if (convertMovieCommand == null)
                    convertMovieCommand = new RelayCommand(ConvertMovie, () => MainViewModel.Current.MeasurementViewModel.IsIdle);

                return convertMovieCommand;
            }
        }
        #endregion 
        #endregion

        #region Method
        /// <summary>
        /// Raises change notification for every property derived from the source. It is called
        /// after Source changes and after a conversion, when HasConvertedData and DataPath may
        /// flip.
        /// </summary>
        private void RaisePropertyChange()
        {
            this.RaisePropertyChanged("Parent");
            this.RaisePropertyChanged("Name");
            this.RaisePropertyChanged("DataType");
            this.RaisePropertyChanged("Path");
            this.RaisePropertyChanged("DataPath");
            this.RaisePropertyChanged("IsConvertType");
            this.RaisePropertyChanged("SourcePath");
            this.RaisePropertyChanged("HasConvertedData");
        }
        /// <summary>
        /// convert image
        /// </summary>
        private void ConvertImage()
        {
            // Does nothing when the entry already counts as converted, so repeated commands do not
            // convert twice.
            if (!HasConvertedData)
            {
                try
                {
                    // 出力先ディレクトリの有無確認
                    FileInfo outputFileInfo = new FileInfo(Path);
                    // Path is the target file, so its parent folder is taken here and created
                    // first so the conversion can write into it.
                    string outputDirectory = outputFileInfo.Directory.FullName;
                    if (!Directory.Exists(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }
                    // Converts from SourcePath into the file at Path, then re-announces the
                    // derived properties so DataPath becomes visible.
                    MainViewModel.ConvertImage(SourcePath, Path);
                    RaisePropertyChange();
                    // Only a CellSampleData parent is told to refresh its report folder; other
                    // parent types get no notification.
                    if (source.Parent is CellSampleData)
                        (source.Parent as CellSampleData)?.OnUpdateReportFolder(false);
                }
                catch (Exception ex)
                {
                    // Failures are logged with the class name and source path and then swallowed,
                    // so the command never throws into the UI. The derived properties are not
                    // re-announced in that case.
                    Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().Name, Information = "Convert Image Error : " + SourcePath + "; " + ex.ToString() });
                }
            }
        }
        /// <summary>
        /// convert movie
        /// </summary>
        private void ConvertMovie()
        {
            if (!HasConvertedData)
            {
                try
                {
                    // Here SourcePath is treated as a folder, not a single file.
                    DirectoryInfo dirInfo = new DirectoryInfo(SourcePath);
                    // The folder name's last underscore-separated segment is passed on as
                    // lastTime. For a name such as a_b_c this is c, and a name without underscores
                    // is passed whole.
                    string lastTime = dirInfo.Name.Split('_').LastOrDefault();

                    // 出力先ディレクトリの有無確認
                    FileInfo outputFileInfo = new FileInfo(Path);
                    string outputDirectory = outputFileInfo.Directory.FullName;
                    if (!Directory.Exists(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }
                    // Unlike the image case, the movie conversion receives the output folder
                    // rather than Path, together with the source folder's name and a null last
                    // argument.
                    MainViewModel.ConvertMovie(SourcePath, outputDirectory, lastTime, dirInfo.Name, null);
                    RaisePropertyChange();
                    if (source.Parent is CellSampleData)
                        (source.Parent as CellSampleData)?.OnUpdateReportFolder(false);
                }
                catch (Exception ex)
                {
                    // Logged and swallowed the same way as image conversion errors.
                    Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().Name, Information = "Convert Movie Error : " + SourcePath + "; " + ex.ToString() });
                }
            }
        }
        #endregion
    }
}
