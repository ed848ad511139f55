/*
 * Wraps one measurement protocol file as a selectable list item. Its identity is the file's full
 * path: Equals, GetHashCode and CompareSource all use FileNameFullPath, so two items read from the
 * same file count as the same when lists search, compare or match selections.
 */
using GalaSoft.MvvmLight;
using System;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class MeasurementProtocolItemViewModel : ViewModelBase, IEquatable<MeasurementProtocolItemViewModel>
    {
        private MeasurementProtocolFileInfo protocolFileInfo;

        public MeasurementProtocolFileInfo ProtocolFileInfo
        {
            get => protocolFileInfo;
            set
            {
                protocolFileInfo = value;
                RaisePropertyChanged(nameof(ProtocolFileInfo));
                RaisePropertyChanged(nameof(ProtocolInfo));
                RaisePropertyChanged(nameof(HasAnalysis));
            }
        }

        /// <summary>
        /// For example, a name "P" with a container whose information is "X" gives "P (X)"; without
        /// a container, only the name is returned.
        /// </summary>
        public string ProtocolInfo
        {
            get
            {
                if (ProtocolFileInfo == null)
                {
                    return null;
                }

                if(ProtocolFileInfo.SampleContainer ==null)
                {
                    return ProtocolFileInfo.Name;
                }

                return ProtocolFileInfo.Name + " (" + ProtocolFileInfo.SampleContainer.ToInformation() + ")";
            }
        }

        public bool HasAnalysis
        {
            get
            {
                // Reads ProtocolFileInfo without a null check, so unlike ProtocolInfo it needs a
                // file info to be set.
                return ProtocolFileInfo.MeasurementProtocol.GetCellPathfinderAnalysisWithProcess().Count > 0;
            }
        }

        /// <summary>
        /// 対象が同一であるか確認する
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool CompareSource(MeasurementProtocolItemViewModel item1, MeasurementProtocolItemViewModel item2)
        {
            // Two nulls count as equal; otherwise both items must be non-null and have equal full
            // paths, and a missing file info on both sides also compares as equal.
            if (item1 == null && item2 == null)
            {
                return true;
            }
            if ((item1 == null) || (item2 == null))
            {
                return false;
            }
            return item1.ProtocolFileInfo?.FileNameFullPath == item2.ProtocolFileInfo?.FileNameFullPath;
        }

        public override string ToString()
        {
            return ProtocolInfo;
        }

        /// <summary>
        /// Consistent with Equals: it hashes the same full path, and an item without file info
        /// hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (ProtocolFileInfo == null)
            {
                return 0;
            }
            return ProtocolFileInfo.FileNameFullPath.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return (obj is MeasurementProtocolItemViewModel && Equals((MeasurementProtocolItemViewModel)obj));
        }

        public bool Equals(MeasurementProtocolItemViewModel other)
        {
            return CompareSource(this, other);
        }
    }
}
