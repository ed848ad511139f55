/*
 * Loads a post-process's analysis protocol file and hands it, with a channel list built from the
 * measurement protocol and equipment configuration, to a protocol view control view model.
 * Initialize stores the source and both providers, then either loads at once or leaves the load to
 * the next UpdateProtocol call. UpdateProtocol runs UpdateProtocol_Main only when the dirty flag
 * or the force flag is set. UpdateProtocol_Main resolves the file through FullPath, assigns
 * Protocol and re-initializes the view control. Exceptions raised inside the load step are logged
 * rather than passed to the caller.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.CellPathfinderView;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.PFAnalysis.Model;
using System;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using AnalysisProtocol = Welbetor.LS.PFAnalysis.Model.AnalysisProtocol;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// Shows a post-process's protocol and its channels. Loading waits until UpdateProtocol finds
    /// the instance dirty or is forced.
    /// </summary>
    public class CellPathfinderProtocolDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// The post-process whose ProtocolPath picks the file. PathData, Name and FullPath are all
        /// read from it.
        /// </summary>
        private CellPathfinderPostProcess source;
        private AnalysisProtocol protocol;
        /// <summary>
        /// Read only when the channel list is built. If this provider or ProtocolProvider is null
        /// at load time, that step throws, and the exception is caught and logged.
        /// </summary>
        private EquipmentProvider equipmentConfiguration;
        private ProtocolProvider protocolProvider;

        /// <summary>
        /// Source変数が更新されたかを示す。
        /// true の場合、UpdateProtocol メソッドの呼び出し時にプロトコルを更新する。
        /// false の場合、UpdateProtocol メソッドの呼び出し時に更新は行わない。
        /// </summary>
        private bool isDirty = true;

        public CellPathfinderPostProcess Source
        {
            get
            {
                return this.source;
            }

            set
            {
                // The three derived names are raised because each is read from source. Nothing is
                // reloaded here.
                this.source = value;
                this.RaisePropertyChanged("Source");
                this.RaisePropertyChanged("PathData");
                this.RaisePropertyChanged("Name");
                this.RaisePropertyChanged("FullPath");
            }
        }

        public PathData PathData
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                return this.source.ProtocolPath;
            }
        }

        public string Name
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                // A source whose ProtocolPath is null throws here. UpdateProtocol_Main's first
                // check makes the same dereference outside its try block, so there it reaches the
                // caller.
                return this.source.ProtocolPath.Name;
            }
        }

        /// <summary>
        /// Gets フルパスを示す。
        /// </summary>
        public string FullPath
        {
            get
            {
                if (this.source == null)
                {
                    return null;
                }

                return CellPathfinderSetting.GetPath(source.ProtocolPath);
            }
        }

        public AnalysisProtocol Protocol
        {
            get
            {
                return this.protocol;
            }

            set
            {
                this.protocol = value;
                this.RaisePropertyChanged("Protocol");
                // Raised with Protocol because HasAnalysisProtorol is computed from the protocol
                // field.
                this.RaisePropertyChanged("HasAnalysisProtorol");
            }
        }

        public bool HasAnalysisProtorol => this.protocol != null;

        public AnalysisProtocolViewControlViewModel AnalysisProtocolViewControlViewModel
        {
            get
            {
                return this.analysisProtocolViewControlViewModel;
            }

            set
            {
                this.analysisProtocolViewControlViewModel = value;
                this.RaisePropertyChanged(nameof(AnalysisProtocolViewControlViewModel));
            }
        }

        public EquipmentProvider EquipmentConfiguration
        {
            get => this.equipmentConfiguration;
            set => this.equipmentConfiguration = value;
        }
        public ProtocolProvider ProtocolProvider
        {
            get => this.protocolProvider;
            set => this.protocolProvider = value;
        }

        /// <summary>
        /// Created once and kept, so each successful load re-initializes this same instance rather
        /// than building a new one.
        /// </summary>
        public AnalysisProtocolViewControlViewModel analysisProtocolViewControlViewModel = new AnalysisProtocolViewControlViewModel();

        public void Initialize(CellPathfinderPostProcess source, ProtocolProvider protocol, EquipmentProvider equip, bool isSetOnly)
        {
            // Only Initialize marks the instance dirty. Assigning Source directly reloads nothing
            // until UpdateProtocol(true) is called.
            this.isDirty = true;
            this.Source = source;
            this.ProtocolProvider = protocol;
            this.EquipmentConfiguration = equip;

            // Stores the inputs only. The first later UpdateProtocol call performs the load.
            if (isSetOnly)
            {
                this.isDirty = true;
                return;
            }

            // Without isSetOnly, the load runs now, because isDirty was just set to true.
            this.UpdateProtocol();
        }

        public void UpdateProtocol(bool isForceUpdate = false)
        {
            // Dirty is cleared even when the load failed and was only logged, so a retry needs
            // isForceUpdate.
            if (this.isDirty | isForceUpdate)
            {
                this.UpdateProtocol_Main();
                this.isDirty = false;
            }
        }

        /// <summary>
        /// Protocol is assigned before the channel list is built, because CreateCpfChannelList
        /// takes the newly loaded protocol as input.
        /// </summary>
        private void UpdateProtocol_Main()
        {
            // No source or an empty path clears Protocol, which makes HasAnalysisProtorol false.
            if (this.source == null || string.IsNullOrEmpty(this.source.ProtocolPath.Value))
            {
                this.Protocol = null;
                return;
            }
            try
            {
                this.Protocol = AnalysisProtocol.Load(this.FullPath, null, true);
                // If this step throws, Protocol keeps the newly loaded value while the view
                // control keeps its previous content.
                var channellist = MeasurementBlockCreator.CreateCpfChannelList(this.ProtocolProvider.MeasurementProtocol, this.EquipmentConfiguration.Config, this.Protocol, "(Confocal Path)");
                // Reached only when both the load and the channel list succeeded, so the view
                // control never shows a protocol whose channel list failed.
                this.AnalysisProtocolViewControlViewModel.Initialize(this.Protocol, channellist, false);
            }
            catch (Exception ex)
            {
                // The entry is logged under the method name Initialize, whether the load was
                // started by Initialize or by UpdateProtocol.
                Provider.Current.WriteLog(new TraceLog() { ClassName = this.GetType().ToString(),
                    MethodName = "Initialize", Information = ex.ToString() });
            }
        }
    }
}
