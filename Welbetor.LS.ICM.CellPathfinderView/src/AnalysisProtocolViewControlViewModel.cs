using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.PFAnalysis.Model;

namespace Welbetor.LS.ICM.CellPathfinderView
{
    /// <summary>
    /// Shows a CellPathfinder analysis protocol: the objects it detects, its link trees with
    /// their gates, and the channels it reads against those the measurement offers.
    /// </summary>
    public class AnalysisProtocolViewControlViewModel : ViewModelBase
    {
        public AnalysisProtocol Protocol { get; private set; }

        /// <summary> The channels the measurement offers, by the names CellPathfinder reads </summary>
        public List<string> ChannelList { get; private set; } = new List<string>();

        /// <summary> The protocol may be edited here </summary>
        public bool IsEditable { get; private set; }

        /// <summary> Captions of the objects the protocol detects </summary>
        public List<string> ObjectCaptionList { get; private set; } = new List<string>();

        /// <summary> Captions of the link trees </summary>
        public List<string> LinkTreeCaptionList { get; private set; } = new List<string>();

        /// <summary> The gate trees of the link trees, in the order of the link trees (null: no gates) </summary>
        public List<GateSettingViewModel> GateList { get; private set; } = new List<GateSettingViewModel>();

        /// <summary> The channels the protocol reads that the measurement does not offer </summary>
        public List<string> MissingChannelList { get; private set; } = new List<string>();

        public bool HasChannelError => this.MissingChannelList.Count > 0;

        public void Initialize(AnalysisProtocol protocol, List<string> channelList, bool isEditable)
        {
            this.Protocol = protocol;
            this.ChannelList = channelList ?? new List<string>();
            this.IsEditable = isEditable;
            var imaging = protocol?.ImagingAnalysisProtocol ?? new ImagingAnalysisProtocol();
            this.ObjectCaptionList = imaging.ObjectDetectSettingList.Select(item => item.Caption ?? item.Name).ToList();
            this.LinkTreeCaptionList = imaging.ObjectLinkSettingList.Select(item => item.Caption ?? item.Name).ToList();
            this.GateList = imaging.ObjectLinkSettingList.Select(link =>
            {
                var setting = imaging.GateSettingList?.FirstOrDefault(item => item.TargetNodeType == NodeType.ObjectLink && item.TargetNode == link.Name);
                if (setting == null)
                {
                    return null;
                }
                var gate = new GateSettingViewModel();
                gate.Initialize(protocol, setting, !isEditable);
                return gate;
            }).ToList();
            this.MissingChannelList = (protocol?.ChannelSetting?.ChannelNameList ?? new List<string>()).Where(name => !this.ChannelList.Contains(name)).ToList();
            this.RaisePropertyChanged(string.Empty);
        }
    }
}
